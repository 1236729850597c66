/*
 * Implements the WS-Eventing subscription manager. Subscribe, Unsubscribe, Renew and GetStatus
 * check a request and then read or change subscriptions in the in-memory storage adapter. Writes
 * also go to the database inside one transaction scope. The notification worker for the
 * configuration file is kept in step when subscriptions are added or removed. Init runs from every
 * constructor and fills the lists of accepted filter dialects and delivery modes that Subscribe
 * checks against. The non-generic subclass fixes T to MemoryStorageAdapter and is the type
 * CommonSubscriptionManager creates per configuration path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Schema;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Collections.Specialized;
using MinoTia.WSLib;
using MinoTia.WSEventing.Adapters;
using MinoTia.WSEventing.Notifications;
using MinoTia.WSEventing.Common;
using System.Transactions;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// Exception details, such as those from the request checks in Subscribe, are sent back to
    /// clients inside faults.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true)]
    public class SubscriptionManagerService<T> : ServiceAdapterBase<T, IStorageAdapter>, IWSEventing, IWSEventingFactory, IWSEventingOperation
        where T:class
    {
        /// <summary>
        /// Both lists are filled only by Init and read only by Subscribe.
        /// </summary>
        List<string> _delivering = new List<string>();
        List<string> _filtering = new List<string>();

        public SubscriptionManagerService()
            : base(null)
        {
            Init();
        }

        public SubscriptionManagerService(Configuration configuration)
            : base(configuration)
        {
            this.Init();
        }

        /// <summary>
        /// Reads the FilterDialect entries stored under the FilterDialects topic, using a fresh
        /// memory adapter named after the configuration path.
        /// </summary>
        private IList<FilterDialect> GetFilterDialects()
        {
            HybridDictionary properties = new HybridDictionary();
            properties.Add("name",  "FilterDialects" + (_configuration.FilePath ?? ""));
            properties.Add("maxsubscriptions", Int32.MaxValue.ToString());
            properties.Add("topic", "FilterDialects");
            
            MemoryStorageAdapter msa = new MemoryStorageAdapter(properties, _configuration == null? null : _configuration.FilePath);            
            return msa.Get<FilterDialect>("FilterDialects");            
        }

        /// <summary>
        /// Create subscription
        /// </summary>
        public SubscribeResponse Subscribe(SubscribeRequest request)
        {
            // Expires is optional here; when present it is checked, and the check's return value
            // is not used.
            if (request.Expires != null)
            {
                request.Expires.IsValidTime(true);
            }
            SupportedDeliveryMode sdm = new SupportedDeliveryMode(_delivering);
            // request.Delivery must be present, and its mode is checked against _delivering, which
            // Init always seeds with Push and Pull.
            sdm.IsSupported(request.Delivery.DeliveryMode, true);
            if (string.IsNullOrEmpty(request.FilterDialect))
            {
                // An empty dialect defaults to XPath 1.0, which Init always puts first in
                // _filtering, so the default passes the next check.
                request.FilterDialect = "http://www.w3.org/TR/1999/REC-xpath-19991116";
            }
            // Throws for a filter dialect not in the list built by Init.
            new SupportedDialect(_filtering).IsSupported(request.FilterDialect, true);

            // identifier
            Identifier id = new Identifier();

            // expires; a request without one gets a subscription that does not expire
            if (request.Expires == null)
            {
                // The expiry is written back onto the request before Subscription is built from
                // it, so the stored subscription, the descriptor and the response all carry the
                // same value.
                request.Expires = new Expires(DateTime.MaxValue);
            }
            Expires expires = request.Expires;

            // The manager address is the endpoint this request arrived on, so this call only works
            // inside a WCF operation, where OperationContext.Current is set.
            Uri localAddress = OperationContext.Current.Channel.LocalAddress.Uri;

            // subscription manager
            SubscriptionManager subscriptionManager = new SubscriptionManager(localAddress, id);

            // resource descriptor
            ResourceDescriptor rd = new ResourceDescriptor(id.Value, expires.Value);
            rd.Topic = request.SubscriptionTopic;
            Subscription subscription = new Subscription(request, subscriptionManager) { SubscriptionTopic = request.SubscriptionTopic };

            // A ten-minute scope: unless Complete is reached, transactional work done inside it is
            // rolled back when the scope is disposed.
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromSeconds(600)))
            {
                // Only XPath-dialect subscriptions go into the in-memory adapter, while every
                // subscription goes to the database.
                if (Common.WSEventing.IsXPathDialect(request.FilterDialect))
                {
                    Adapter.Create(rd, subscription);
                }
                SqlStorage.StoreToDatabase(rd, subscription, _repositoryPath);
                // Pull subscriptions are never handed to the notification worker, and a null
                // worker for this path is skipped.
                if (subscription.Delivery.DeliveryMode != "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Pull")
                {
                    NotificationWorker nw = NotificationWorker.Instance(_configuration.FilePath);
                    if (nw != null)
                    {
                        nw.AddSubscription(subscription);
                    }
                }
                ts.Complete();
            }
            {
                // The response is built only after the scope has completed and been disposed.
                SubscribeResponse response = new SubscribeResponse();
                response.SubscriptionManager = subscriptionManager;
                response.Expires = expires;
                return response;
            }
        }

        public UnsubscribeResponse Unsubscribe(UnsubscribeRequest request)
        {
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromSeconds(30)))
            {
                // The subscription is removed from memory and from the database by identifier, and
                // the worker then reloads its whole list instead of dropping one entry.
                Adapter.Delete<Subscription>(new ResourceDescriptor(request.Identifier.Value));
                SqlStorage.DeleteFromDatabase(request.Identifier.Value.ToString(), null);
                NotificationWorker nw = NotificationWorker.Instance(_configuration.FilePath);
                if (nw != null)
                {
                    nw.RefreshSubscriptions();
                }
                ts.Complete();
            }
            {
                UnsubscribeResponse response = new UnsubscribeResponse();
                return response;
            }
        }

        public void ModifySubscription(string id, Subscription subscription)
        {
            Identifier identifier = new Identifier(id);
            // The descriptor takes its expiry from the subscription, so callers set
            // subscription.Expires first, as Renew does.
            ResourceDescriptor rd = new ResourceDescriptor(identifier.Value, subscription.Expires);
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromSeconds(30)))
            {
                Adapter.Update(rd, subscription);
                SqlStorage.ModifyInDatabase(rd, subscription, _repositoryPath);
                ts.Complete();
            }
        }

        public IList<Subscription> ListSubscriptions()
        {
            // Lists only the subscriptions under the topic set in Properties by the base
            // constructor.
            return Adapter.Get<Subscription>((string)Properties["topic"]);
        }

        /// <summary>
        /// Renews the expiry in memory and in the database and answers the granted expiry; an
        /// expiry in the past fails as in Subscribe, an unknown identifier as in GetStatus.
        /// </summary>
        public RenewResponse Renew(RenewRequest request)
        {
            request.Expires.IsValidTime(true);
            // The stored subscription gets the new expiry and is written back through
            // ModifySubscription, so memory and database change in one scope.
            Subscription subscription = Adapter.Get<Subscription>(new ResourceDescriptor(request.Identifier.Value));
            subscription.Expires = request.Expires.Value;
            ModifySubscription(request.Identifier.Value.ToString(), subscription);
            RenewResponse response = new RenewResponse();
            response.Expires = request.Expires;
            return response;
        }

        /// <summary>
        /// Get subscription status
        /// </summary>
        public GetStatusResponse GetStatus(GetStatusRequest request)
        {
            ResourceDescriptor rd = new ResourceDescriptor(request.Identifier.Value);
            // The stored descriptor replaces the lookup one, and its expiry is echoed; a
            // subscription created without an expiry reports DateTime.MaxValue.
            rd = Adapter.GetResourceDescriptor(rd);
            GetStatusResponse response = new GetStatusResponse();
            response.Expires = new Expires(rd.Expires);
            return response;
        }

        internal void AddSubscription(ResourceDescriptor rd, Subscription subscription)
        {
            // Adds to the in-memory adapter only, touching neither the database nor the
            // notification worker.
            Adapter.Create(rd, subscription);
        }

        private void Init()
        {
            try
            {
                // XPath is added unconditionally; stored dialects follow and may repeat it.
                _filtering.Add("http://www.w3.org/TR/1999/REC-xpath-19991116");

                foreach (FilterDialect dialect in GetFilterDialects())
                {
                    _filtering.Add(dialect.Dialect);
                }

                // Push and Pull are always accepted, whatever the message properties hold.
                _delivering.Add("http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push");
                _delivering.Add("http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Pull");

                // Extra delivery modes come only from an EventingPublishers message property when
                // the service is built during a WCF call. Every key except Push is added, so Push
                // is not listed twice. Outside a call, only the two standard modes exist.
                if (OperationContext.Current != null && OperationContext.Current.IncomingMessageProperties != null)
                {
                    MessageProperties properties = OperationContext.Current.IncomingMessageProperties;
                    if (properties.ContainsKey("EventingPublishers"))
                    {
                        Publishers p = properties["EventingPublishers"] as Publishers;
                        if (p != null && p.Count > 0)
                        {
                            string[] uris = new string[p.Count];
                            p.Keys.CopyTo(uris, 0);
                            foreach (string uri in uris)
                            {
                                if (uri != "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push")
                                {
                                    this._delivering.Add(uri);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The failure is logged and rethrown, so the constructor fails.
                TraceUtil.LogException(e, "Exception on SubscriptionManagerService instance constructor");
                throw e;
            }
        }
    }

    /// <summary>
    /// Non-generic form with MemoryStorageAdapter as T, used where a concrete service type is
    /// needed.
    /// </summary>
    public class SubscriptionManagerService : SubscriptionManagerService<MemoryStorageAdapter>
    {
        public SubscriptionManagerService()
            : base(null)
        {
        }

        public SubscriptionManagerService(Configuration configuration)
            : base(configuration)
        {
        }
    }
}
