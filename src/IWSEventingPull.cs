/*
 * Pull-style delivery: a client fetches messages for its delivery address and topic as a single
 * string, then confirms messages by their id.
 */
using System.ServiceModel;

namespace MinoTia.WSEventing
{
    [XmlSerializerFormat]
    [ServiceContract]
    public interface IWSEventingPull
    {
        [OperationContract(ReplyAction = "*")]
        string GetMessages(string deliveryTo, string subscriptionTopic);

        [OperationContract(ReplyAction = "*")]
        void ConfirmMessage(string deliveryTo,string messageId);
    }
}
