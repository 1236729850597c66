/*
 * Integration tests run the subscription and message storage code against a real database, reading
 * its connection string and the app's configuration file from the test's base directory. A
 * subscription goes through a store, reload, modify and delete cycle. Stored messages are picked
 * for sending in order of their last send time and filtered by delivery mode and topic.
 * Custom-dialect subscriptions are matched on their filter values. Each test plants rows through
 * the public storage calls or through raw SQL, so the tests share the database and run in one
 * xUnit collection, which keeps them from running in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.Xml;
using MinoTia.WSEventing.Adapters;
using MinoTia.WSEventing.Common;
using MinoTia.WSEventing.DAL;
using Xunit;

namespace MinoTia.WSEventing.Tests
{
    [Collection("Database")]
    public class SqlStorageTests
    {
        /// <summary>
        /// Path of the running app domain's configuration file, which the storage calls take to
        /// find their settings.
        /// </summary>
        private static string ConfigPath
        {
            get { return AppDomain.CurrentDomain.SetupInformation.ConfigurationFile; }
        }

        /// <summary>
        /// Runs one raw SQL batch against the repository database and closes the connection
        /// afterwards. It is used to plant rows that the storage API would not write, such as an
        /// unreadable subscription or a custom dialect's filters, and to remove them again.
        /// </summary>
        internal static void Sql(string sql)
        {
            string connectionString = MessageUtil.GetConnectionString(AppDomain.CurrentDomain.BaseDirectory, "1", "DBRepository");
            using (SqlConnection cn = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(sql, cn))
            {
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A SOAP 1.2 envelope whose WS-Addressing Action is urn:test, with the format slot {0} as
        /// the order Id; the tests check that Action and the "&lt;Id&gt;3&lt;/Id&gt;" body after a
        /// round trip.
        /// </summary>
        internal const string Envelope = "<s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope' xmlns:a='http://www.w3.org/2005/08/addressing'>"
            + "<s:Header><a:Action s:mustUnderstand='1'>urn:test</a:Action></s:Header><s:Body><Order xmlns='urn:orders'><Id>{0}</Id></Order></s:Body></s:Envelope>";

        /// <summary>
        /// Builds a push subscription to notifyTo that expires one hour from now, with the given
        /// filter dialect and a manager at a fixed local address holding a new Identifier.
        /// </summary>
        private static Subscription NewSubscription(string notifyTo, string dialect)
        {
            Subscribe subscribe = new Subscribe(new Delivery("http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push", new EndpointAddress(notifyTo)), null);
            subscribe.Expires = new Expires(DateTime.Now.AddHours(1));
            subscribe.FilterDialect = dialect;
            Identifier id = new Identifier();
            return new Subscription(subscribe, new SubscriptionManager(new Uri("http://127.0.0.1/manager"), id));
        }

        /// <summary>
        /// Stores one message for deliveryTo whose create and last-send times are both lastSend.
        /// Its delivery mode and topic come from a throwaway subscription, and the id returned by
        /// CreateMessage is passed back.
        /// </summary>
        private static int Store(string deliveryTo, string mode, string topic, DateTime lastSend)
        {
            MessageStorage message = new MessageStorage { DeliveryTo = deliveryTo, CreateTime = lastSend, LastSendTime = lastSend, MessageText = string.Format(Envelope, deliveryTo) };
            Subscription subscription = NewSubscription("http://127.0.0.1/x", null);
            subscription.Delivery.DeliveryMode = mode;
            subscription.SubscriptionTopic = topic;
            return MessageUtil.CreateMessage(message, subscription, ConfigPath);
        }

        [Fact]
        public void XPathSubscriptionIsStoredReloadedModifiedAndDeleted()
        {
            // a configuration path of its own, so that this test loads it first
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reload.config");
            System.IO.File.Copy(ConfigPath, path, true);
            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("nsmgr", "urn:orders");
            Subscription subscription = NewSubscription("http://127.0.0.1:1/reload", null);
            subscription.Filter = new XPathMessageFilter("//nsmgr:Id = 7", ns);
            ResourceDescriptor rd = new ResourceDescriptor(subscription.Manager.Identifier.Value, subscription.Expires) { Topic = Topic.Value };

            // a row that can't be read fails the load; once it is gone, the next load reads the path
            Sql("INSERT INTO wsev.SUBSCRIPTIONS (IDENTIFIER, SUBSCRIPTION_MANAGER_ENDPOINT, DELIVERY_MODE, DELIVERY_TO, EXPIRES, FILTER_DIALECT) VALUES ('bad', 'no uri', 'push', 'x', '2100-01-01', 'XPathDialect')");
            // The planted row has 'no uri' as its manager endpoint, so loading from the database
            // must throw.
            Assert.ThrowsAny<Exception>(() => SqlStorage.GetStorageFromDatabase(path));
            Sql("DELETE FROM wsev.SUBSCRIPTIONS WHERE IDENTIFIER = 'bad'");
            SqlStorage.StoreToDatabase(rd, subscription, path);
            // a publisher-tester subscription comes back with its NotifyTo and EndTo
            Subscription tester = NewSubscription("http://127.0.0.1:1/tester", null);
            tester.Delivery.DeliveryMode = "urn:minotia:wseventing:publisher-tester";
            tester.EndTo = new EndpointAddress("http://127.0.0.1:1/end");
            ResourceDescriptor testerRd = new ResourceDescriptor(tester.Manager.Identifier.Value, tester.Expires) { Topic = Topic.Value };
            SqlStorage.StoreToDatabase(testerRd, tester, path);
            // Loads every stored subscription, including the tester one, for the copied path; the
            // adapter built next for the same path is expected to see both.
            SqlStorage.GetStorageFromDatabase(path);

            HybridDictionary properties = new HybridDictionary { { "name", path }, { "topic", Topic.Value }, { "maxsubscriptions", "10" } };
            MemoryStorageAdapter adapter = new MemoryStorageAdapter(properties, path);
            Subscription loaded = adapter.Get<Subscription>(rd);
            Assert.Equal("//nsmgr:Id = 7", loaded.Filter.XPath);
            Assert.Equal("http://127.0.0.1:1/reload", loaded.Delivery.NotifyTo.Uri.OriginalString);
            Subscription testerLoaded = adapter.Get<Subscription>(testerRd);
            Assert.Equal("http://127.0.0.1:1/tester", testerLoaded.Delivery.NotifyTo.Uri.OriginalString);
            Assert.Equal("http://127.0.0.1:1/end", testerLoaded.EndTo.Uri.OriginalString);

            subscription.Delivery.NotifyTo = new EndpointAddress("http://127.0.0.1:1/changed");
            rd.Expires = DateTime.Now.AddDays(2);
            // Only the notify address and the expiry changed; the check below reads the row
            // straight through the DAL to see that both were written and the XPath filter row was
            // kept.
            SqlStorage.ModifyInDatabase(rd, subscription, path);
            DTO.Subscriptions stored = WSEventingDAL.Instance(path).GetData<DTO.Subscriptions>();
            DTO.Subscriptions.SUBSCRIPTIONSRow row = stored.SUBSCRIPTIONS.Rows.Cast<DTO.Subscriptions.SUBSCRIPTIONSRow>().Single(r => r.IDENTIFIER == rd.Id.ToString());
            Assert.Equal("http://127.0.0.1:1/changed", row.DELIVERY_TO);
            // Only the date part is compared, so the stored time's precision does not affect the
            // check.
            Assert.Equal(rd.Expires.Date, row.EXPIRES.Date);
            Assert.Equal("//nsmgr:Id = 7", row.GetSUBSCRIPTION_FILTERSRows().Single().FILTER_XPATH);

            SqlStorage.DeleteFromDatabase(rd.Id.ToString(), path);
            stored = WSEventingDAL.Instance(path).GetData<DTO.Subscriptions>();
            Assert.DoesNotContain(stored.SUBSCRIPTIONS.Rows.Cast<DTO.Subscriptions.SUBSCRIPTIONSRow>(), r => r.IDENTIFIER == rd.Id.ToString());
            // After the delete, no filter row may be left without its parent subscription row.
            Assert.DoesNotContain(stored.SUBSCRIPTION_FILTERS.Rows.Cast<DTO.Subscriptions.SUBSCRIPTION_FILTERSRow>(), r => r.SUBSCRIPTIONSRow == null);
        }

        [Fact]
        public void MessagesAreSentLeastRecentFirstAndUpdated()
        {
            string to = "http://127.0.0.1:1/messages";
            // Both messages go to the same address. The older one was last sent 5 minutes ago and
            // the newer one 1 minute ago; they differ in mode and topic, so the lookups below can
            // tell them apart.
            int older = Store(to, "push", "A", DateTime.Now.AddMinutes(-5));
            int newer = Store(to, "pull", "B", DateTime.Now.AddMinutes(-1));
            Assert.True(older > 0 && newer > older);

            // With no mode or topic given, the message with the earliest last send time comes
            // first: the older one.
            MessageStorage first = MessageUtil.GetMessageToSend(to, System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None));
            Assert.Equal(older, first.MessageId);
            Assert.Equal("urn:test", first.Message.Headers.Action);
            Assert.Equal(newer, MessageUtil.GetMessageToSend(to, "pull", "B").MessageId);
            // Topic A exists only with push mode, so a pull lookup for A finds nothing; a null
            // topic in the next lookup matches any topic.
            Assert.Null(MessageUtil.GetMessageToSend(to, "pull", "A"));
            Assert.Equal("B", MessageUtil.GetMessageToSend(to, "pull", null).SubscriptionTopic);

            // Moving the older message's last send time to now makes the newer one, last sent 1
            // minute ago, the least recently sent, so it is picked next.
            first.LastSendTime = DateTime.Now;
            first.Priority = 2;
            MessageUtil.UpdateMessageSendTimeAndPriority(first, ConfigPath);
            Assert.Equal(newer, MessageUtil.GetMessageToSend(to, null, null).MessageId);

            // a message given without its text is stored with its body
            MessageStorage untexted = new MessageStorage { DeliveryTo = "http://127.0.0.1:1/untexted", CreateTime = DateTime.Now, LastSendTime = DateTime.Now, Message = MessageUtil.getMessageFromString(string.Format(Envelope, 3)) };
            MessageUtil.CreateMessage(untexted, NewSubscription("http://127.0.0.1/x", null), ConfigPath);
            Assert.Contains("<Id>3</Id>", MessageUtil.GetMessageToSend(untexted.DeliveryTo, null, null).MessageText);
        }

        [Fact]
        public void CustomFilterSubscriptionsMatchOnEveryFilterValue()
        {
            // A GUID in the dialect name keeps this run's dialect rows apart from any other
            // dialect in the shared database.
            string dialect = "urn:dialect:" + Guid.NewGuid();
            // Registers the dialect and two of its filters, ids 901 and 902, so the subscription's
            // filter values below can refer to them.
            Sql("INSERT INTO wsev.FILTER_DIALECT (FILTER_DIALECT) VALUES ('" + dialect + "');"
                + "INSERT INTO wsev.FILTERS (FILTER_ID, FILTER_DIALECT, FILTER_XPATH) VALUES (901, '" + dialect + "', '//a'), (902, '" + dialect + "', '//b');");
            Subscription subscription = NewSubscription("http://127.0.0.1:1/custom", dialect);
            string id = subscription.Manager.Identifier.Value.ToString();
            Sql("INSERT INTO wsev.SUBSCRIPTIONS (IDENTIFIER, SUBSCRIPTION_MANAGER_ENDPOINT, DELIVERY_MODE, DELIVERY_TO, EXPIRES, FILTER_DIALECT) VALUES ('"
                + id + "', 'http://127.0.0.1/manager', 'http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Pull', 'pull-name', '2100-01-01', '" + dialect + "');"
                + "INSERT INTO wsev.SUBSCRIPTION_FILTERS (IDENTIFIER, FILTER_VALUE, FILTER_ID) VALUES ('" + id + "', 'x', 901), ('" + id + "', 'y<&', 902);");

            // The subscription holds a value for both filters, the second with XML-special
            // characters. Both given values match exactly, so it is found and comes back with its
            // pull DeliveryTo and identifier.
            IList<Subscription> found = SqlStorage.GetCustomFilterSubscriptions(dialect, new Dictionary<int, string> { { 901, "x" }, { 902, "y<&" } }, ConfigPath);
            Assert.Equal("pull-name", found.Single().Delivery.DeliveryTo);
            Assert.Equal(id, found.Single().Manager.Identifier.Value.ToString());
            // One value differs while the other still matches, and nothing is found, so every
            // filter value has to match.
            Assert.Empty(SqlStorage.GetCustomFilterSubscriptions(dialect, new Dictionary<int, string> { { 901, "x" }, { 902, "other" } }, ConfigPath));
        }
    }
}
