using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MinoTia.WSEventing
{
    [ServiceContract]
    public interface INotificationManager
    {
        // INotification Manager is a pass through interface.  It just sends whatever arrives
        // across back over the connection unchanged to the publisher.

        [OperationContract(ReplyAction = "*", Action = "*")]
        void FireSubscription(Message message);

        /// <summary>
        /// Unlike FireSubscription, this operation is bound to the fixed action CancelSubscription
        /// and not to every action.
        /// </summary>
        [OperationContract(ReplyAction = "*", Action = "CancelSubscription")]
        void CancelSubscription(Uri code, string reason, string culturename);
    }
}
