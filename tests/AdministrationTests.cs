using System;
using System.Linq;
using System.ServiceModel;
using System.Transactions;
using MinoTia.WSEventing.Adapters;
using MinoTia.WSEventing.Common;
using MinoTia.WSEventing.Subscriptions;
using Xunit;

namespace MinoTia.WSEventing.Tests
{
    /// <summary>
    /// Renew, cancel, message administration, publishers and pull receive, with the host's
    /// services in this process.
    /// </summary>
    [Collection("Database")]
    public class AdministrationTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// The SOAP action is the IMessageAdministration contract namespace followed by the
        /// operation name, and the body is sent as given to the endpoint on port 8106.
        /// </summary>
        private static string Messages(string operation, string body)
        {
            return Soap.Post("http://127.0.0.1:8106/messages", "http://tempuri.org/IMessageAdministration/" + operation, body);
        }

        /// <summary>
        /// Stores one message under deliveryTo through MessageUtil, using this AppDomain's
        /// configuration file. The returned number is the message id, which the tests below look
        /// for in listings and pass to DeleteMessage.
        /// </summary>
        private static int StoreMessage(string deliveryTo)
        {
            Subscription subscription = new Subscription { Delivery = new Delivery(HostTests.Pull, null) };
            MessageStorage message = new MessageStorage { DeliveryTo = deliveryTo, CreateTime = DateTime.Now, LastSendTime = DateTime.Now, MessageText = string.Format(SqlStorageTests.Envelope, 1) };
            return MessageUtil.CreateMessage(message, subscription, AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
        }

        [Fact]
        public void RenewGrantsTheNewExpiryInMemoryAndDatabase()
        {
            using (ServiceContext.Enter(HostTests.Eventing))
            {
                SubscribeResponse subscribed = HostTests.Manager.Subscribe(new SubscribeRequest { Delivery = new Delivery(HostTests.Pull, null) { DeliveryTo = "renew-test" }, Expires = new Expires(DateTime.Now.AddHours(1)) });
                Identifier id = subscribed.SubscriptionManager.Identifier;
                Expires renewed = new Expires(DateTime.Now.AddDays(3));

                // The granted expiry must equal the requested one, both in the Renew reply and in
                // a later GetStatus.
                Assert.Equal(renewed.Value, HostTests.Manager.Renew(new RenewRequest(id, new Renew(renewed))).Expires.Value);
                Assert.Equal(renewed.Value, HostTests.Manager.GetStatus(new GetStatusRequest(id)).Expires.Value);
                // Reads the subscription row straight from the database, so the test covers the
                // stored expiry and not only the one held in memory.
                DTO.Subscriptions.SUBSCRIPTIONSRow row = DAL.WSEventingDAL.Instance().GetData<DTO.Subscriptions>().SUBSCRIPTIONS.Rows
                    .Cast<DTO.Subscriptions.SUBSCRIPTIONSRow>().Single(r => r.IDENTIFIER == id.Value.ToString());
                // Only the dates are compared, so differences in the time of day between the
                // stored and the requested expiry do not fail this check.
                Assert.Equal(renewed.Value.Date, row.EXPIRES.Date);
            }
        }

        [Fact]
        public void MessagesAreListedDeletedAndPurged()
        {
            int first = StoreMessage("admin-test");
            int second = StoreMessage("admin-test");
            // The listing comes back as data contract XML, with the message fields under the d4p1
            // prefix.
            Assert.Contains("<d4p1:MessageId>" + second + "</d4p1:MessageId>", Messages("GetAllMessages", "<GetAllMessages xmlns='http://tempuri.org/'/>"));

            Messages("DeleteMessage", "<DeleteMessage xmlns='http://tempuri.org/'><messageId>" + second + "</messageId></DeleteMessage>");
            // After the delete only the first message is left for admin-test, so the delete
            // removed exactly one message.
            Assert.Equal(new[] { first }, MessageUtil.GetAllMessagesToShow("admin-test").Select(m => m.MessageId));

            StoreMessage("admin-test");
            Messages("PurgeMessages", "<PurgeMessages xmlns='http://tempuri.org/'><clientEndpoint>admin-test</clientEndpoint></PurgeMessages>");
            // When no message is left, GetAllMessagesToShow gives null rather than an empty list.
            Assert.Null(MessageUtil.GetAllMessagesToShow("admin-test"));
        }

        [Fact]
        public void CancelRemovesTheTopicsSubscriptionsAndEndsThem()
        {
            using (Receiver endTo = new Receiver(9120).Start())
            {
                using (ServiceContext.Enter(HostTests.Eventing))
                {
                    SubscribeRequest request = new SubscribeRequest { Delivery = new Delivery(HostTests.Pull, null) { DeliveryTo = "cancel-test" }, Expires = new Expires(DateTime.Now.AddHours(1)) };
                    request.EndTo = new EndpointAddress(endTo.Address);
                    HostTests.Manager.Subscribe(request);
                }
                // Cancels through the notifications endpoint on port 8103, passing a status code,
                // a reason and a culture name.
                Soap.Post("http://127.0.0.1:8103/notifications", "CancelSubscription",
                    "<CancelSubscription xmlns='http://tempuri.org/'><code>http://schemas.xmlsoap.org/ws/2004/08/eventing/SourceCanceling</code><reason>closing</reason><culturename>de-DE</culturename></CancelSubscription>");

                // Requires that no subscription at all is left, including any made by other tests
                // in this class.
                Assert.Empty(HostTests.Manager.ListSubscriptions());
                // The EndTo receiver must get a SubscriptionEnd that carries both the status code
                // and the reason.
                string end = endTo.Next(20);
                Assert.Contains("eventing/SubscriptionEnd", end);
                Assert.Contains("SourceCanceling", end);
                Assert.Contains("closing", end);

                // in the caller's transaction, which still completes
                using (ServiceContext.Enter(HostTests.Eventing))
                {
                    HostTests.Manager.Subscribe(new SubscribeRequest { Delivery = new Delivery(HostTests.Pull, null) { DeliveryTo = "cancel-test" }, EndTo = new EndpointAddress(endTo.Address) });
                }
                using (TransactionScope scope = new TransactionScope())
                {
                    // The service is built directly from the current configuration rather than
                    // reached through the host, so it runs inside this test's TransactionScope.
                    new NotificationManagerService(Minotia.Configuration.ConfigurationManager.GetCurrentServiceConfiguration()).CancelSubscription(new Uri("http://schemas.xmlsoap.org/ws/2004/08/eventing/SourceCanceling"), "closed", "en-US");
                    // The cancel must neither complete nor abort the ambient transaction.
                    Assert.Equal(TransactionStatus.Active, Transaction.Current.TransactionInformation.Status);
                    scope.Complete();
                }
                Assert.Empty(HostTests.Manager.ListSubscriptions());
                // The new reason, "closed", reaches EndTo once the scope has completed.
                Assert.Contains("closed", endTo.Next(20));
            }
        }

        [Fact]
        public void ConfiguredPublisherModeIsAcceptedAndGetsTheNotification()
        {
            const string mode = "urn:minotia:wseventing:publisher-tester";
            using (Receiver notifyTo = new Receiver(9121).Start())
            {
                // A raw SOAP Subscribe is used because it can carry the configured custom delivery
                // mode; PT1H is a one-hour xs:duration.
                Soap.Post(HostTests.Eventing, "http://schemas.xmlsoap.org/ws/2004/08/eventing/Subscribe",
                    "<wse:SubscribeRequest xmlns:wse='http://schemas.xmlsoap.org/ws/2004/08/eventing'><wse:Subscribe><wse:Subscribe><wse:Delivery Mode='" + mode
                    + "'><wse:NotifyTo><a:Address>" + notifyTo.Address + "</a:Address></wse:NotifyTo></wse:Delivery><wse:Expires>PT1H</wse:Expires></wse:Subscribe></wse:Subscribe></wse:SubscribeRequest>");
                // The subscription must keep the custom mode exactly as it was sent.
                Assert.Contains(HostTests.Manager.ListSubscriptions(), s => s.Delivery.DeliveryMode == mode);

                HostTests.Notify(12);
                Assert.Contains("<Id>12</Id>", notifyTo.Next(20));
            }
        }

        [Fact]
        public void PullReceiveForwardsPulledMessagesAndConfirmsThem()
        {
            using (ServiceContext.Enter(HostTests.Eventing))
            {
                HostTests.Manager.Subscribe(new SubscribeRequest { SubscriptionTopic = "Orders", Delivery = new Delivery(HostTests.Pull, null) { DeliveryTo = "pull-receive" }, Expires = new Expires(DateTime.Now.AddHours(1)) });
            }
            // The pull subscription stores the notification for pull-receive until it is fetched.
            HostTests.Notify(9);
            PullReceiveWorker worker = new PullReceiveWorker("pull-receive", "Orders", "local", "pull");
            worker.Open();
            // while the local endpoint is down, the pulled message is not confirmed
            System.Threading.Thread.Sleep(4000);
            Assert.NotNull(MessageUtil.GetAllMessagesToShow("pull-receive"));
            // Port 9000 is where the test expects the worker to forward what it pulls.
            using (Receiver local = new Receiver(9000).Start())
            {
                try
                {
                    Assert.Contains("<Id>9</Id>", local.Next(20));
                    // Polls up to 20 times 250 ms, about five seconds, until the confirmed message
                    // is removed.
                    for (int i = 0; i < 20 && MessageUtil.GetAllMessagesToShow("pull-receive") != null; i++)
                    {
                        System.Threading.Thread.Sleep(250);
                    }
                    Assert.Null(MessageUtil.GetAllMessagesToShow("pull-receive"));
                }
                finally
                {
                    // Closing in finally stops the worker's pulling even when an assertion above
                    // fails.
                    worker.Close();
                }
            }
        }
    }
}
