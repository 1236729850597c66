using System;

namespace MinoTia.WSEventing
{
    public class WSEventingPull : IWSEventingPull
    {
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
                Adapters.MessageUtil.DeleteMessage(Int32.Parse(messageId), null);
            }
            catch (Exception ex)
            {
                TraceUtil.LogException(ex, "MessageUtil.DeleteMessage()");
                throw;
            }

        }
    }
}
