/*
 * Tests the host's work with it running in this process through HostFixture. Subscriptions are
 * made either over SOAP with Soap.Post or by calling SubscriptionAdministration and the
 * subscription manager directly inside a ServiceContext. Notifications are posted to the
 * dispatcher. Outcomes are read from Receiver queues, pull calls, stored messages, database rows
 * and trace lines. Each test uses its own receiver ports, so subscriptions left by other tests
 * never push to it. Because the worker delivers asynchronously, most checks poll or wait with a
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using MinoTia.WSEventing.Adapters;
using MinoTia.WSEventing.Common;
using MinoTia.WSEventing.Subscriptions;
using Xunit;

namespace MinoTia.WSEventing.Tests
{
    /// <summary>
    /// The work of the host, with its services and worker running in this process on the host's
    /// configuration, driven over SOAP where Mono's WCF carries the call and through the service
    /// classes where it doesn't (the WS-Eventing replies). Mono's XPathMessageFilter can't
    /// evaluate (Match is not implemented), so these subscriptions carry no XPath filter.
    /// </summary>
    [Collection("Database")]
    public class HostTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// Delivery mode URIs, compared against what the services store and report; the process
        /// tests use them too.
        /// </summary>
        internal const string Push = "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push";
        internal const string Pull = "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Pull";
        /// <summary>
        /// The dispatcher endpoint where notifications are posted.
        /// </summary>
        internal const string Dispatcher = "http://127.0.0.1:8102/dispatcher";
        /// <summary>
        /// The WS-Eventing endpoint; subscriptions made through it are expected to report it as
        /// their manager address.
        /// </summary>
        internal const string Eventing = "http://127.0.0.1:8101/eventing";

        internal static string Notify(int id)
        {
            // Every notification is an Order in urn:orders that carries only an Id, so a test
            // recognises its own delivery by "<Id>n</Id>".
            return Soap.Post(Dispatcher, "urn:orders/Created", "<Order xmlns='urn:orders'><Id>" + id + "</Id></Order>");
        }

        /// <summary>
        /// Subscribes through the subscription administration service.
        /// </summary>
        internal static string Subscribe(string notifyTo)
        {
            // Push delivery to notifyTo, expiring an hour from now.
            Subscription subscription = new Subscription { Delivery = new Delivery(Push, new EndpointAddress(notifyTo)), Expires = DateTime.Now.AddHours(1) };
            // The service takes its local address from the operation context, so the call needs
            // one. The scope ends before the identifier is returned.
            using (ServiceContext.Enter("http://127.0.0.1:8105/subscriptions"))
            {
                return new SubscriptionAdministration().Subscribe(subscription);
            }
        }

        internal static SubscriptionManagerService Manager
        {
            // Looked up again on every use from the current service configuration.
            get { return CommonSubscriptionManager.Manager(Minotia.Configuration.ConfigurationManager.GetCurrentServiceConfiguration()); }
        }

        [Fact]
        public void SubscriptionsAreStoredAndListed()
        {
            // The push subscription goes through the class; the pull subscription that follows
            // goes over SOAP.
            string push = Subscribe("http://127.0.0.1:9101/receiver/");
            // the WS-Eventing Subscribe for pull delivery; Mono can't write its reply (a fault comes back)
            Soap.Post(Eventing, "http://schemas.xmlsoap.org/ws/2004/08/eventing/Subscribe",
                "<wse:SubscribeRequest xmlns:wse='http://schemas.xmlsoap.org/ws/2004/08/eventing'><wse:Subscribe><wse:Subscribe><wse:Delivery Mode='" + Pull
                + "'><wse:DeliveryTo>list-test</wse:DeliveryTo></wse:Delivery><wse:Expires>PT1H</wse:Expires></wse:Subscribe></wse:Subscribe></wse:SubscribeRequest>",
                "<SubscriptionTopic xmlns='http://www.MinoTia.net/schemas/sb/2004/08/servicebus'>Orders</SubscriptionTopic>");

            // Called outside any ServiceContext.
            IList<Subscription> listed = new SubscriptionAdministration().ListSubscriptions();
            // Single finds exactly one subscription with the identifier Subscribe returned.
            Assert.Equal(Push, listed.Single(s => s.Manager.Identifier.Value.ToString() == push).Delivery.DeliveryMode);
            Subscription pull = listed.Single(s => s.Delivery.DeliveryTo == "list-test");
            Assert.Equal("Orders", pull.SubscriptionTopic);
            // The recorded manager address is the endpoint the SOAP request was sent to.
            Assert.Equal(Eventing, pull.Manager.EndpointAddress.Uri.OriginalString);
            DTO.Subscriptions stored = DAL.WSEventingDAL.Instance().GetData<DTO.Subscriptions>();
            // The push subscription was made without a filter, yet its stored row is expected to
            // carry XPathDialect.
            Assert.Contains(stored.SUBSCRIPTIONS.Rows.Cast<DTO.Subscriptions.SUBSCRIPTIONSRow>(), r => r.IDENTIFIER == push && r.FILTER_DIALECT == "XPathDialect");
            Assert.Contains(stored.SUBSCRIPTIONS.Rows.Cast<DTO.Subscriptions.SUBSCRIPTIONSRow>(), r => r.DELIVERY_TO == "list-test" && r.SUBSCRIPTION_TOPIC == "Orders");
        }

        [Fact]
        public void NotificationIsPushedToLiveSubscriptionsOnlyAndDeleted()
        {
            using (Receiver live = new Receiver(9102).Start())
            using (Receiver expired = new Receiver(9103).Start())
            {
                Subscribe(live.Address);
                string id = Subscribe(expired.Address);
                SubscriptionAdministration administration = new SubscriptionAdministration();
                Subscription subscription = administration.ListSubscriptions().Single(s => s.Manager.Identifier.Value.ToString() == id);
                // Moved a minute into the past through ModifySubscription, so the stored
                // subscription has expired before the notification is sent.
                subscription.Expires = DateTime.Now.AddMinutes(-1);
                administration.ModifySubscription(id, subscription);
                Notify(2);

                Assert.Contains("<Id>2</Id>", live.Next(20));
                // Five seconds without a message counts as no delivery.
                Assert.Null(expired.Next(5));
                // GetAllMessagesToShow gives null when nothing is stored. These two checks show
                // that the delivered message was deleted and that none was kept for the expired
                // subscription.
                Assert.Null(MessageUtil.GetAllMessagesToShow(live.Address));
                Assert.Null(MessageUtil.GetAllMessagesToShow(expired.Address));
            }
        }

        [Fact]
        public void FailedPushIsKeptRetriedAndAudited()
        {
            // Not started, so nothing listens on 9104 and the first push fails.
            Receiver receiver = new Receiver(9104);
            using (TraceLines trace = new TraceLines())
            {
                Subscribe(receiver.Address);
                Notify(4);
                PersistedMessage stored = null;
                // Polls up to 40 × 500 ms, about 20 s, until the stored message's LastSendTime has
                // moved past its CreateTime, which shows that a retry happened. The ?? covers the
                // null result while nothing is stored yet.
                for (int i = 0; i < 40 && (stored == null || stored.LastSendTime == stored.CreateTime); i++)
                {
                    System.Threading.Thread.Sleep(500);
                    stored = (MessageUtil.GetAllMessagesToShow(receiver.Address) ?? new List<PersistedMessage>()).FirstOrDefault();
                }
                Assert.True(stored.LastSendTime > stored.CreateTime);
                // Finds the stored row by the message's id and expects its PRIORITY to be 2 after
                // the failures.
                Assert.Equal(2, DAL.WSEventingDAL.Instance().GetData<DTO.Message>().MESSAGES.Rows.Cast<DTO.Message.MESSAGESRow>().Single(r => r.PK_MESSAGE == stored.MessageId).PRIORITY);
                // The audit line can appear later than the retry, so it gets its own wait of up to
                // 20 s.
                for (int i = 0; i < 40 && !trace.Lines.Any(l => l.StartsWith("AUDIT Error ApplServer WSEV") && l.Contains(receiver.Address)); i++)
                {
                    System.Threading.Thread.Sleep(500);
                }
                Assert.Contains(trace.Lines, l => l.StartsWith("AUDIT Error ApplServer WSEV") && l.Contains(receiver.Address));
            }
            // Once the receiver is started, a later retry succeeds; the same Id 4 must arrive
            // within 30 s.
            using (receiver.Start())
            {
                Assert.Contains("<Id>4</Id>", receiver.Next(30));
            }
        }

        [Fact]
        public void PullSubscriberGetsAndConfirmsItsMessages()
        {
            using (ServiceContext.Enter(Eventing))
            {
                // A pull subscription on topic Orders for the delivery name pull-test; no address
                // is involved.
                Manager.Subscribe(new SubscribeRequest { SubscriptionTopic = "Orders", Delivery = new Delivery { DeliveryMode = Pull, DeliveryTo = "pull-test" }, Expires = new Expires(DateTime.Now.AddHours(1)) });
            }
            Notify(5);

            SerializableDictionary<string, string> messages = null;
            // Polls up to 20 × 500 ms, about 10 s; a nil result keeps messages null.
            for (int i = 0; i < 20 && messages == null; i++)
            {
                System.Threading.Thread.Sleep(500);
                // The text maps each message id to its message text, so Key is what Confirm needs
                // and Value is the notification.
                messages = SerializableDictionary<string, string>.FromString(GetMessages("pull-test", "Orders"));
            }
            Assert.Contains("<Id>5</Id>", messages.Single().Value);
            // A different topic, or an unknown delivery name, gives a nil result.
            Assert.Null(GetMessages("pull-test", "Other"));
            Assert.Null(GetMessages("unknown", "Orders"));

            // another delivery address can't confirm it
            Confirm("other", messages.Single().Key);
            // The message is still there after the other name tried to confirm it.
            Assert.NotNull(GetMessages("pull-test", "Orders"));
            Confirm("pull-test", messages.Single().Key);
            // Confirming with the owning name removes it, so the next read is nil.
            Assert.Null(GetMessages("pull-test", "Orders"));
        }

        private static void Confirm(string deliveryTo, string messageId)
        {
            // The reply is not checked; the GetMessages call that follows shows the effect.
            Soap.Post("http://127.0.0.1:8104/pull", "http://tempuri.org/IWSEventingPull/ConfirmMessage",
                "<ConfirmMessage xmlns='http://tempuri.org/'><deliveryTo>" + deliveryTo + "</deliveryTo><messageId>" + messageId + "</messageId></ConfirmMessage>");
        }

        /// <summary>
        /// The text of GetMessages over SOAP; null for a nil result.
        /// </summary>
        private static string GetMessages(string deliveryTo, string topic)
        {
            XmlDocument reply = new XmlDocument();
            reply.LoadXml(Soap.Post("http://127.0.0.1:8104/pull", "http://tempuri.org/IWSEventingPull/GetMessages",
                "<GetMessages xmlns='http://tempuri.org/'><deliveryTo>" + deliveryTo + "</deliveryTo><subscriptionTopic>" + topic + "</subscriptionTopic></GetMessages>"));
            // The first GetMessagesResult element in the reply holds the result.
            XmlElement result = (XmlElement)reply.GetElementsByTagName("GetMessagesResult")[0];
            // An xsi:nil attribute marks a null result; otherwise the element's text is the
            // serialized dictionary.
            return result.HasAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance") ? null : result.InnerText;
        }

        [Fact]
        public void UnsubscribedSubscriberIsRemovedAndOthersStillGetPushes()
        {
            using (Receiver gone = new Receiver(9105).Start())
            using (Receiver kept = new Receiver(9106).Start())
            {
                string id = Subscribe(gone.Address);
                Subscribe(kept.Address);
                // Unsubscribes over SOAP with the identifier Subscribe returned.
                Soap.Post("http://127.0.0.1:8105/subscriptions", "http://tempuri.org/ISubscriptionAdministration/Unsubscribe",
                    "<Unsubscribe xmlns='http://tempuri.org/'><id>" + id + "</id></Unsubscribe>");

                // The subscription must be gone both from the listing and, in the next check, from
                // the stored rows.
                Assert.DoesNotContain(new SubscriptionAdministration().ListSubscriptions(), s => s.Manager.Identifier.Value.ToString() == id);
                Assert.DoesNotContain(DAL.WSEventingDAL.Instance().GetData<DTO.Subscriptions>().SUBSCRIPTIONS.Rows.Cast<DTO.Subscriptions.SUBSCRIPTIONSRow>(), r => r.IDENTIFIER == id);
                Notify(6);
                Assert.Contains("<Id>6</Id>", kept.Next(20));
                // kept has already received its message, so three seconds is enough to show that
                // gone gets nothing.
                Assert.Null(gone.Next(3));
            }
        }

        [Fact]
        public void SubscribeRefusesUnsupportedModesAndPastExpiriesAndAnswersStatus()
        {
            using (ServiceContext.Enter(Eventing))
            {
                // The same request is reused throughout; each step changes one field and submits
                // it again.
                SubscribeRequest request = new SubscribeRequest { Delivery = new Delivery("urn:unsupported", new EndpointAddress("http://127.0.0.1:9107/receiver/")), Expires = new Expires(DateTime.Now.AddHours(1)) };
                // An unsupported mode is refused with the generic FaultException, whose detail
                // carries the supported modes.
                Assert.Equal("DeliveryModeRequestedUnavailable", Assert.Throws<FaultException<SupportedDeliveryMode>>(() => Manager.Subscribe(request)).Code.SubCode.Name);
                request.Delivery.DeliveryMode = Push;
                request.Expires = new Expires(DateTime.Now.AddMinutes(-1));
                // Assert.Throws matches the exact type, so a past expiry must raise a plain
                // FaultException, not the generic one.
                Assert.Equal("InvalidExpirationTime", Assert.Throws<FaultException>(() => Manager.Subscribe(request)).Code.SubCode.Name);

                request.Expires = new Expires(DateTime.Now.AddHours(2));
                SubscribeResponse response = Manager.Subscribe(request);
                Assert.Equal(Eventing, response.SubscriptionManager.EndpointAddress.Uri.OriginalString);
                // GetStatus reports exactly the expiry that was requested.
                Assert.Equal(request.Expires.Value, Manager.GetStatus(new GetStatusRequest(response.SubscriptionManager.Identifier)).Expires.Value);

                // without an expiry the subscription does not expire
                request.Expires = null;
                Assert.Equal(DateTime.MaxValue, Manager.GetStatus(new GetStatusRequest(Manager.Subscribe(request).SubscriptionManager.Identifier)).Expires.Value);
            }
        }

        [Fact]
        public void UnreadableStoredMessageIsTriedAgainAfterAPause()
        {
            // Nothing listens on this address; the test only counts the worker's attempts to send
            // the stored message.
            string notifyTo = "http://127.0.0.1:9108/receiver/";
            using (TraceLines trace = new TraceLines())
            {
                Subscribe(notifyTo);
                // The message text is not a SOAP message, so every send attempt fails before any
                // delivery.
                MessageStorage unreadable = new MessageStorage { DeliveryTo = notifyTo, CreateTime = DateTime.Now, LastSendTime = DateTime.Now, MessageText = "unreadable" };
                // Stores the message directly for the push address, using this process's
                // configuration file.
                int id = MessageUtil.CreateMessage(unreadable, new Subscription { Delivery = new Delivery(Push, null) }, AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                System.Threading.Thread.Sleep(5000);
                // Deleted after 5 s so that the worker stops trying it.
                MessageUtil.DeleteMessage(id, null);
                // the worker waits its interval (2 s) after each failed try
                Assert.InRange(trace.Lines.Count(l => l.StartsWith("AUDIT") && l.Contains("\nWSEV> ")), 1, 4);
            }
        }
    }
}
