/*
 * Delivers incoming event messages to subscribers and ends subscriptions with notices, with
 * delivery and notices running on the thread pool. FireSubscription buffers the message once and
 * runs each filter dialect's XPath filters to find matching subscriptions in SQL storage. It then
 * checks every listed subscription's expiry and filter, and routes each one either to a publisher
 * registered for its delivery mode or to the built-in worker for push and pull. That worker,
 * PullDeliveryWorker, passes a copy of the message to MessageUtil.CreateMessage, optionally
 * rewritten by a dialect's custom action loaded through reflection. CancelSubscription deletes the
 * topic's subscriptions and queues a SubscriptionEnd request to each end-to endpoint.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Transactions;
using System.Xml;
using System.Xml.XPath;
using MinoTia.WSEventing.Adapters;
using MinoTia.WSEventing.Common;
using MinoTia.WSLib;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// Fault messages sent back to callers carry the server's exception details.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true)]
    public class NotificationManagerService
        <T> : ServiceAdapterBase<T, IStorageAdapter>, INotificationManager where T : class
    {
        /// <summary>
        /// Both constructors run Init after the base class is set up, the parameterless one with a
        /// null configuration.
        /// </summary>
        public NotificationManagerService() : base(null)
        {
            Init();
        }


        public NotificationManagerService(System.Configuration.Configuration configuration)
            : base(configuration)
        {
            Init();
        }

        /// <summary>
        /// 輸入通知事件，通知訂閱者
        /// </summary>
        public void FireSubscription(Message message)
        {
            // Publishers stays null when there is no WCF operation context or the incoming
            // properties lack an EventingPublishers entry, and then only the built-in push and
            // pull delivery is used.
            MessageProperties Map = null; Publishers Publishers = null;
            if (OperationContext.Current != null)
            {
                try
                {
                    //取得所有的 Publisher 設定
                    Map = OperationContext.Current.IncomingMessageProperties;
                    Publishers = Map.ContainsKey("EventingPublishers") ? Map["EventingPublishers"] as Publishers : null;
                }
                catch
                {
                    // Any failure reading the properties is treated the same as having no
                    // publishers.
                    Publishers = null;
                }
            }

            // Required joins an ambient transaction when one exists, otherwise starts a new one
            // around the storage reads below.
            using (TransactionScope T = new TransactionScope(TransactionScopeOption.Required))
            {
                // A Message can be read only once, so it is buffered (up to 0xFFFFFF, that is
                // 16,777,215 bytes) and each XPath pass and each subscriber gets a fresh copy from
                // the buffer.
                using (MessageBuffer Buffer = message.CreateBufferedCopy(0xFFFFFF))
                {
                    //************************
                    //* 準備訊息供檢視        *
                    //************************
                    IList<FilterDialect> Dialects = GetFilterDialects();                    
                    XPathNavigator navigator = Buffer.CreateNavigator();
                    //將訂閱者訂閱的訊息類型保留下來，再查出這些類型所屬的 subscription
                    foreach (FilterDialect dialect in Dialects)
                    {
                        // Maps each filter's id to the text it extracts from this message; a new
                        // map is built for each dialect.
                        Dictionary<int, string> dict = new Dictionary<int, string>();
                        foreach (CustomFilter filter in dialect.Filters)
                        {
                            // Reset to the root so every filter's expression is evaluated from the
                            // top of the document.
                            navigator.MoveToRoot();
                            XPathExpression exp = navigator.Compile(filter.FilterXPath);
                            if (!String.IsNullOrEmpty(filter.FilterNamespaceAlias))
                            {
                                XmlNamespaceManager ns = new XmlNamespaceManager(navigator.NameTable);
                                // A null FilterNamespace binds the alias to the empty namespace.
                                ns.AddNamespace(filter.FilterNamespaceAlias, filter.FilterNamespace ?? "");
                                exp.SetContext(ns);
                            }
                            XPathNodeIterator Iterator = navigator.Select(exp);
                            // A filter that selects nothing records an empty string; otherwise
                            // only the first node counts, e.g. an expression selecting
                            // <Price>12</Price> records "12".
                            if (Iterator.Count == 0)
                                dict[filter.FilterId] = "";
                            else
                            {
                                Iterator.MoveNext();
                                dict[filter.FilterId] = Iterator.Current.InnerXml;
                            }
                        }
                        // The dialect name and the extracted values keyed by filter id select this
                        // dialect's subscriptions from SQL storage, using the service's
                        // configuration file path.
                        IList<Subscription> subscriptions = SqlStorage.GetCustomFilterSubscriptions(dialect.Dialect, dict, _configuration.FilePath);
                        foreach (Subscription sub in subscriptions)
                        {
                            FireState state = new FireState(sub, Buffer.CreateMessage(), this.Properties);
                            //第一次發送
                            state.IsFirstFire = true;
                            state.MessageId = -1;
                            // Subscriptions found through a custom dialect go straight to the
                            // built-in worker, with no expiry check and no publisher selection;
                            // MessageId -1 is carried into the stored message.
                            ThreadPool.QueueUserWorkItem(new WaitCallback(this.FireSubscriptionWorker), state);
                        }
                    }

                    //抓出所有活著的訂閱者
                    IList<Subscription> Subscriptions = CommonSubscriptionManager.Manager(_configuration).ListSubscriptions();
                    foreach (Subscription Sub in Subscriptions)
                    {
                        //驗證一下時間
                        if (Sub.Expires != DateTime.MinValue)
                        {
                            // Expires of DateTime.MinValue means no expiry; a time earlier than
                            // now skips the subscriber, and a surviving subscriber with no filter
                            // receives every message.
                            if (Sub.Expires < DateTime.Now.ToLocalTime())
                                continue;
                        }
                        //驗證一下是否符合條件
                        if (Sub.Filter == null || Sub.Filter.Match(Buffer))
                        {
                            //加入發送 queue
                            FireState State = new FireState(Sub, Buffer.CreateMessage(), this.Properties);
                            //第一次發送
                            State.IsFirstFire = true;
                            State.MessageId = -1;

                            //***********************************
                            //* Subscribe 要求了特別的 Publisher *
                            //***********************************
                            Publisher MyPublisher = null;
                            // A missing delivery mode is treated as push, and that default is
                            // written back into the subscription object.
                            if (Sub.Delivery.DeliveryMode == null)
                                Sub.Delivery.DeliveryMode = "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push";

                            // A publisher registered for the delivery mode takes priority over the
                            // built-in worker; it is stored in the shared Properties, a new
                            // instance of its type is built with those Properties as the only
                            // constructor argument, and its DeliveryMessage runs on the thread
                            // pool.
                            if (Publishers != null && Publishers.TryGetValue(Sub.Delivery.DeliveryMode, out MyPublisher))
                            {
                                Properties["Publisher"] = MyPublisher;
                                PublisherBase Instance = (PublisherBase)Activator.CreateInstance(MyPublisher.Type, new object[] { this.Properties });
                                ThreadPool.QueueUserWorkItem(new WaitCallback(Instance.DeliveryMessage), State);
                            }
                            //***********************************
                            //* 系統內建的 Publisher             *
                            //***********************************
                            else if (Sub.Delivery.DeliveryMode == null || Sub.Delivery.DeliveryMode == "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push" ||
                                Sub.Delivery.DeliveryMode == "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Pull")
                            {
                                // Push and pull without a registered publisher use the built-in
                                // worker; any other mode without a publisher gets no delivery.
                                ThreadPool.QueueUserWorkItem(new WaitCallback(FireSubscriptionWorker), State);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the configured filter dialects through a new MemoryStorageAdapter named
        /// "FilterDialects" joined with the configuration file path, with the subscription limit
        /// set to Int32.MaxValue; the load runs again on every call.
        /// </summary>
        private IList<FilterDialect> GetFilterDialects()
        {
            System.Collections.Specialized.HybridDictionary parameters = new System.Collections.Specialized.HybridDictionary();
            parameters.Add("name", "FilterDialects" + _configuration.FilePath ?? "");
            parameters.Add("maxsubscriptions", Int32.MaxValue.ToString());
            parameters.Add("topic", "FilterDialects");
            MemoryStorageAdapter adapter = new MemoryStorageAdapter(parameters, _configuration.FilePath);
            return adapter.Get<FilterDialect>("FilterDialects");
        }

        /// <summary>
        /// 取消訂閱者
        /// </summary>
        public void CancelSubscription(Uri code, string reason, string culturename)
        {
            //T: 主題字串識別碼
            string Identifier = this.Properties["topic"] as string;

            // Subscriptions are deleted inside the transaction, which completes once every end
            // notice is queued; the notices go out on the thread pool.
            using (TransactionScope T = new TransactionScope(TransactionScopeOption.Required))
            {
                // Deletes every subscription under the topic and gets the deleted items back so
                // their notices can be built.
                IList<Subscription> Subscriptions = Adapter.Delete<Subscription>(Identifier);
                foreach (Subscription Sub in Subscriptions)
                {
                    // Deleted subscriptions with no EndTo address are removed without any notice.
                    if (Sub.EndTo == null)
                        continue;

                    //產生發送給訂閱者的通知訊息
                    SubscriptionEnd End = new SubscriptionEnd(Sub.Manager,
                        Convert.ToSubscriptionEndCode(code), reason,
                        String.IsNullOrEmpty(culturename) ? 
                        System.Globalization.CultureInfo.CurrentCulture :
                        new System.Globalization.CultureInfo(culturename));
                    //發送
                    CancelState State = new CancelState(Sub.EndTo, End, this.Properties);
                    // A null or empty culture name falls back to the current culture.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(CancelSubscriptionWorker), State);
                }
                T.Complete();
            }
        }
        /// <summary>
        /// 發送訂閱者通知
        /// </summary>
        public void FireSubscriptionWorker(Object state)
        {
            FireState obj = state as FireState;
            // Every exception is logged here so none escapes onto the thread pool thread, where an
            // unhandled exception would end the process.
            try
            {
                this.PullDeliveryWorker(obj);
            }
            catch (Exception e) { TraceUtil.LogException(e, "Exception(1) in FireSubscriptionWorker"); }
        }

        /// <summary>
        /// 取消訂閱者通知
        /// </summary>
        public void CancelSubscriptionWorker(Object state)
        {
            CancelState obj = state as CancelState;
            try
            {
                EndpointAddress ep = obj.EndTo;
                // The client endpoint configuration name is epname followed by the address scheme,
                // e.g. epname "Ev" and an http address give "Evhttp".
                string epname = (string)obj.Properties["epname"] ?? String.Empty;
                string epnameex = epname + ep.Uri.Scheme;

                // IOneWay is a request channel; the factory reads the endpoint from the service's
                // configuration file.
                using (ChannelFactory<IOneWay> factory = new Notifications.CustomClientChannel<IOneWay>(epnameex, ep, _configuration.FilePath))
                {
                    // The notice is a SOAP 1.2 message with WS-Addressing 1.0 headers, the
                    // WS-Eventing SubscriptionEnd action, and the SubscriptionEnd object as its
                    // body.
                    System.ServiceModel.Channels.Message msg = System.ServiceModel.Channels.Message.CreateMessage(
                        MessageVersion.Soap12WSAddressing10,
                        "http://schemas.xmlsoap.org/ws/2004/08/eventing/SubscriptionEnd",
                        obj.SubscriptionEnd);

                    IRequestChannel Channel = factory.CreateChannel();
                    Channel.Open();
                    // Request waits for the reply before the channel is closed; a failure in
                    // opening, sending or closing is only logged, and the subscription stays
                    // deleted.
                    Channel.Request(msg);
                    Channel.Close();
                }
            }
            catch (Exception e) { TraceUtil.LogException(e); }
        }

        /// <summary>
        /// The interval is a static field, so it is shared by all instances with the same T, and
        /// every construction overwrites it with TimerInterval from the configuration, passing 20
        /// as the default argument.
        /// </summary>
        private void Init()
        {
            NotificationManagerService<T>.interval =
                ConfigUtil.GetSetting(_configuration, "TimerInterval", 20);
        }

        private void PullDeliveryWorker(FireState firestate)
        {
            try
            {
                // Copies the queued message into a new buffer, up to Int32.MaxValue bytes, from
                // which the stored Message is created.
                using (MessageBuffer Buffer = firestate.Message.CreateBufferedCopy(Int32.MaxValue))
                {
                    //Make a copy and save it into queue
                    MessageStorage msg = new MessageStorage();
                    msg.Message = Buffer.CreateMessage();
                    msg.MessageId = firestate.MessageId;
                    msg.CreateTime = DateTime.Now;
                    msg.LastSendTime = DateTime.Now;
                    // Pull subscribers are addressed by their DeliveryTo value, push subscribers
                    // by the NotifyTo address URI.
                    if (firestate.Subscription.Delivery.DeliveryMode == "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Pull")
                    {
                        msg.DeliveryTo = firestate.Subscription.Delivery.DeliveryTo;
                    }
                    else
                    {
                        msg.DeliveryTo = firestate.Subscription.Delivery.NotifyTo.Uri.ToString();
                    }
                    msg.SubscriptionTopic = firestate.Subscription.SubscriptionTopic;
                    // MessageText holds the full message text, which a custom action may replace
                    // below.
                    msg.MessageText = msg.Message.ToString();
                    // custom dialect async
                    FilterDialect dialect = GetFilterDialect(firestate.Subscription);
                    // Only a subscription whose FilterDialect names a loaded dialect gets that
                    // dialect's custom action.
                    if (dialect != null && !string.IsNullOrEmpty(dialect.Dialect))
                    {
                        msg.MessageText = PerformCustomAction(msg.MessageText, msg.DeliveryTo, dialect);
                    }
                    // Hands the message record, the subscription and the configuration path to
                    // MessageUtil; any failure above is logged and nothing is handed over.
                    MessageUtil.CreateMessage(msg, firestate.Subscription, _configuration.FilePath);
                }
            }
            catch (Exception e) { TraceUtil.LogException(e, "Exception(1) in PullDeliveryWorker"); }
        }

        /// <summary>
        /// Reloads all dialects and returns the first whose name equals the subscription's
        /// FilterDialect, or null when none does.
        /// </summary>
        private FilterDialect GetFilterDialect(Subscription sub)
        {
            IList<FilterDialect> dialects = GetFilterDialects();
            foreach (FilterDialect dia in dialects)
            {
                if (dia.Dialect == sub.FilterDialect)
                    return dia;
            }
            return null;
        }

        private string PerformCustomAction(string msgText, string endpoint, FilterDialect dialect)
        {
            // Without a CustomAction type name the text passes through unchanged.
            if (string.IsNullOrEmpty(dialect.CustomAction))
                return msgText;
            Assembly assembly = Assembly.Load(dialect.CustomActionAssembly);
            // The type is looked up by name ignoring case; it must have a public method named
            // Translate taking the text and the delivery address and returning a string. A missing
            // type or method ends in an exception that PullDeliveryWorker logs.
            object translator = assembly.CreateInstance(dialect.CustomAction, true);
            MethodInfo method = translator.GetType().GetMethod("Translate");
            return (string)method.Invoke(translator, new object[] { msgText, endpoint });
        }
        private static int interval = 20;
    }

    /// <summary>
    /// Closes the generic service over MemoryStorageAdapter and keeps both constructors.
    /// </summary>
    public class NotificationManagerService
        : NotificationManagerService<MemoryStorageAdapter>
    {
        public NotificationManagerService() { }

        public NotificationManagerService (System.Configuration.Configuration configuration)
            : base(configuration)
        {
        }
    }
}
