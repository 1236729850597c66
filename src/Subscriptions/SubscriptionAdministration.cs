/*
 * Creates, changes, lists and removes subscriptions directly through the subscription manager of
 * the current service configuration, without an incoming WS-Eventing message.
 */
using System.Collections.Generic;
using MinoTia.WSEventing.Common;

namespace MinoTia.WSEventing.Subscriptions
{
    /// <summary>
    /// Used to manage 'soft' subscriptions - the ones that do not come 
    /// through message processing
    /// </summary>
    public class SubscriptionAdministration : ISubscriptionAdministration
    {
        private SubscriptionManagerService manager = null;

        public SubscriptionAdministration()
        {
            if (manager == null)
                manager = CommonSubscriptionManager.Manager(
                    Minotia.Configuration.ConfigurationManager.GetCurrentServiceConfiguration());
        }

        public string Subscribe(Subscription subscription)
        {
            // Only the delivery mode, NotifyTo, expiry and filter are taken from the subscription,
            // and the topic is always Topic.Value. The new subscription's identifier is returned
            // as text.
            SubscribeRequest request = new SubscribeRequest();
            request.SubscriptionTopic = Topic.Value;
            request.Delivery = new Delivery(
                subscription.Delivery.DeliveryMode,
                subscription.Delivery.NotifyTo);
            request.Expires = new Expires(subscription.Expires);
            request.Filter = subscription.Filter;

            SubscribeResponse response = manager.Subscribe(request);

            return response.SubscriptionManager.Identifier.Value.ToString();
        }

        public void ModifySubscription(string id, Subscription subscription)
        {
            manager.ModifySubscription(id, subscription);
        }

        public IList<Subscription> ListSubscriptions()
        {

            return manager.ListSubscriptions();

        }

        public void Unsubscribe(string id)
        {
            // The ID is wrapped in an Identifier to build the request the manager expects.
            UnsubscribeRequest request = new UnsubscribeRequest(
                new Identifier(id));

            manager.Unsubscribe(request);
        }
    }
}
