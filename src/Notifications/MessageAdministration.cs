/*
 * Forwards administration calls for stored messages to MessageUtil: listing the messages to show,
 * deleting one by id, and purging all for a client endpoint, with null as the second argument
 * where one is taken.
 */
using System.Collections.Generic;
using MinoTia.WSEventing.Adapters;


namespace MinoTia.WSEventing.Notifications
{
    public class MessageAdministration : IMessageAdministration
    {
        public List<PersistedMessage> GetAllMessages()
        {
            return MessageUtil.GetAllMessagesToShow(null);
        }

        public void DeleteMessage(int messageId)
        {
            MessageUtil.DeleteMessage(messageId, null);
        }
        public void PurgeMessages(string clientEndpoint)
        {
            MessageUtil.PurgeAllMessages(clientEndpoint);
        }
    }
}
