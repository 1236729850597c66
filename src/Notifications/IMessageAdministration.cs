using System.Collections.Generic;
using System.ServiceModel;
using System.Transactions;
using System.Security.Principal;
using MinoTia.WSEventing.Adapters;
using System.Security.Permissions;

namespace MinoTia.WSEventing.Notifications
{
    /// <summary>
    /// Administrative view of the message store. PurgeMessages removes every stored message for the
    /// endpoint, whereas DeleteMessage removes one by its numeric id.
    /// </summary>
    [ServiceContract]
    public interface IMessageAdministration
    {
        /// <summary>
        /// Gets all persisted messages.
        /// </summary>
        [OperationContract()]
        List<MinoTia.WSEventing.Adapters.PersistedMessage> GetAllMessages();

        /// <summary>
        /// Deletes a persisted message.
        /// </summary>
        [OperationContract()]
        void DeleteMessage(int messageId);

        /// <summary>
        /// Purges any and all messages for a client endpoint
        /// </summary>
        [OperationContract()]
        void PurgeMessages(string clientEndpoint);
    }
}
