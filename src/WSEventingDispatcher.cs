/*
 * Passes each incoming notification Message to a single NotificationManagerService, created once
 * in the static constructor and shared by every dispatcher instance. Failures are traced and
 * rethrown. If creating the service fails, later uses of the type raise
 * TypeInitializationException.
 */
using System;
using System.ServiceModel.Channels;
using System.ServiceModel;
using MinoTia.WSEventing.Common;

namespace MinoTia.WSEventing
{
    public class WSEventingDispatcher: IWSEventingDispatcher
    {
        static NotificationManagerService manager;

        static WSEventingDispatcher()
        {
            try
            {
                manager = new NotificationManagerService();
            }
            catch (Exception exc)
            {
                TraceUtil.LogException(exc, "on WSEventingDispatcher constructor");
                throw;
            }
        }

        public void Notification(System.ServiceModel.Channels.Message message)
        {
            try
            {
                manager.FireSubscription(message);
            }
            catch (Exception exc)
            {
                TraceUtil.LogException(exc, "WSEventingDispatcher.Notification() : FireSubscription(message)");
                throw;
            }
        }
    }
}
