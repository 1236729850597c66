/*
 * Delivers one event message straight to a subscription's NotifyTo address, with no queueing or
 * retry. A client channel is built, opened, sent a single request and closed, and then its factory
 * is disposed.
 */
using System;
using System.Collections.Specialized;
using System.ServiceModel.Channels;

namespace MinoTia.WSEventing.Adapters
{
    /// <summary>
    /// Publisher created for testing; sends the message directly to the subscriber's endpoint
    /// </summary>
    public class PublisherTester : PublisherBase
    {

        public PublisherTester() { }

        public PublisherTester(HybridDictionary properties)
            : base(properties)
        {

        }

        public override void OnDeliveryMessage(Message message, Common.Subscription subscription)
        {
            try
            {
                var endpointAddress = subscription.Delivery.NotifyTo;
                // The URI scheme of the address, such as http, is passed as the client endpoint
                // name to look up in the application configuration file.
                using (var channelFactory = new
                    Notifications.CustomClientChannel<WSEventing.IOneWay>(
                    endpointAddress.Uri.Scheme,
                    endpointAddress, AppDomain.CurrentDomain.SetupInformation.ConfigurationFile))
                {
                    IRequestChannel outputChannel =
                        channelFactory.CreateChannel();

                    outputChannel.Open();
                    outputChannel.Request(message);
                    outputChannel.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures are only traced, so the caller never sees them and the message is not
                // kept for another try.
                TraceUtil.LogException(ex);
            }
        }
    }
}
