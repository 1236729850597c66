/*
 * Administrative contract for managing subscriptions directly. Subscribe creates one and returns a
 * string id, ModifySubscription and Unsubscribe take an id, and ListSubscriptions returns every
 * subscription.
 */
using MinoTia.WSEventing.Common;
using System.ServiceModel;
using System.Collections.Generic;
using System.Transactions;
using MinoTia.WSEventing.Adapters;
using System.Security.Permissions;

namespace MinoTia.WSEventing.Subscriptions
{
    [ServiceContract]
    public interface ISubscriptionAdministration
    {
        [OperationContract()]
        string Subscribe(MinoTia.WSEventing.Common.Subscription subscription);

        [OperationContract()]
        void ModifySubscription(string id, MinoTia.WSEventing.Common.Subscription subscription);

        [OperationContract()]
        void Unsubscribe(string id);

        [OperationContract()]
        IList<MinoTia.WSEventing.Common.Subscription> ListSubscriptions();

    }
}
