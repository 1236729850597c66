/*
 * Lets pull subscribers fetch queued messages one at a time and confirm each one; a fetched
 * message stays stored until ConfirmMessage deletes it.
 */
using System;
using System.Collections.Generic;

namespace MinoTia.WSEventing
{
    public class WSEventingPull : IWSEventingPull
    {
        /// <summary>
        /// Returns the next message queued for the address, the pull delivery mode and the topic,
        /// serialized as a dictionary with one entry from message ID to message text. Returns null
        /// when none is queued or the read fails.
        /// </summary>
        public string GetMessages(string deliveryTo, string subscriptionTopic)
        {
            string messageText;
            string messageId;

            Adapters.MessageStorage messageStorage = null;

            try
            {
                messageStorage = Adapters.MessageUtil.GetMessageToSend(deliveryTo, "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Pull", subscriptionTopic);
            }
            catch (Exception ex)
            {
                TraceUtil.LogException(ex, "MessageUtil.GetMessageToSend()");
                return null;
            }

            if (messageStorage == null)
            {
                return null;
            }

            messageText = messageStorage.MessageText;
            messageId = messageStorage.MessageId.ToString();

            SerializableDictionary<string, string> dictionary = new SerializableDictionary<string, string>();
            dictionary.Add(messageId, messageText);

            return SerializableDictionary<string, string>.ToString(dictionary);
        }

        public void ConfirmMessage(string deliveryTo, string messageId)
        {
            try
            {
                // Only a message queued for this delivery address is deleted.
                int id = Int32.Parse(messageId);
                // A non-numeric ID throws here and is logged and rethrown. An ID not queued for
                // this address leaves the store untouched and raises no error.
                List<Adapters.PersistedMessage> messages = Adapters.MessageUtil.GetAllMessagesToShow(deliveryTo);
                if (messages != null && messages.Exists(m => m.MessageId == id && m.DeliveryTo == deliveryTo))
                    Adapters.MessageUtil.DeleteMessage(id, null);
            }
            catch (Exception ex)
            {
                TraceUtil.LogException(ex, "MessageUtil.DeleteMessage()");
                throw;
            }

        }
    }
}
