/*
 * Unit tests of the protocol classes and helpers that need no host. Each message type writes
 * itself with WriteXml and is read back through its reading constructor or ReadXml, and the read
 * copy is compared field by field. RoundTrip and Read do the writing and reading, and Read guards
 * the read with a timeout. Other tests cover the shared memory storage adapter, support checks for
 * delivery modes and filter dialects, end-code conversion, configuration lookups and header
 * search.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using MinoTia.WSEventing.Adapters;
using MinoTia.WSEventing.Common;
using Xunit;
using WSEventingNames = MinoTia.WSEventing.Common.WSEventing;

namespace MinoTia.WSEventing.Tests
{
    public class ProtocolTests
    {
        private static T RoundTrip<T>(Action<XmlWriter> write, Func<XmlReader, T> read)
        {
            StringWriter text = new StringWriter();
            // Disposing the writer flushes it, so the text is complete only after the using block.
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                write(writer);
            }
            return Read(text.ToString(), read);
        }

        /// <summary>
        /// Reads the XML text; a read that doesn't end fails the test.
        /// </summary>
        private static T Read<T>(string xml, Func<XmlReader, T> read)
        {
            XmlReader reader = XmlReader.Create(new StringReader(xml));
            // Positions the reader on the root element, where the classes' readers expect to
            // start.
            reader.MoveToContent();
            // Runs on a task so that a reader loop that never advances fails after 10 s instead of
            // hanging. If read throws, Result rethrows the exception wrapped in an
            // AggregateException.
            Task<T> task = Task.Run(() => read(reader));
            Assert.True(task.Wait(10000), "the read does not end");
            return task.Result;
        }

        [Fact]
        public void SubscribeWithCustomFiltersRoundTrips()
        {
            Subscribe subscribe = new Subscribe(new Delivery("urn:mode", new EndpointAddress("http://127.0.0.1/notify")), new EndpointAddress("http://127.0.0.1/end"));
            // A local time, because the read value is compared with this one directly.
            subscribe.Expires = new Expires(new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Local));
            subscribe.FilterDialect = "urn:dialect";
            subscribe.CustomFilters.Add("a");
            subscribe.CustomFilters.Add("b");

            // The method group subscribe.WriteXml serves as the writing action.
            Subscribe read = RoundTrip(subscribe.WriteXml, r => new Subscribe(r));

            Assert.Equal("urn:mode", read.Delivery.DeliveryMode);
            Assert.Equal("http://127.0.0.1/notify", read.Delivery.NotifyTo.Uri.OriginalString);
            Assert.Equal("http://127.0.0.1/end", read.EndTo.Uri.OriginalString);
            Assert.Equal(subscribe.Expires.Value, read.Expires.Value);
            Assert.Equal("urn:dialect", read.FilterDialect);
            // Custom filters come back in the order they were written.
            Assert.Equal(new[] { "a", "b" }, read.CustomFilters);

            // an unknown child and text are passed over
            Subscribe skipped = Read("<wse:Subscribe xmlns:wse='http://schemas.xmlsoap.org/ws/2004/08/eventing'><wse:Other><x/></wse:Other>text<wse:Expires>PT1H</wse:Expires></wse:Subscribe>", r => new Subscribe(r));
            Assert.NotNull(skipped.Expires);
        }

        [Fact]
        public void SubscriptionAndPullDeliveryRoundTrip()
        {
            Subscription subscription = new Subscription
            {
                Manager = new SubscriptionManager(new Uri("http://127.0.0.1/manager"), new Identifier()),
                Delivery = new Delivery { DeliveryMode = "urn:pull", DeliveryTo = "warehouse" },
                Expires = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(),
                SubscriptionTopic = "Orders",
                FilterDialect = "urn:dialect",
                CustomFilters = { "a" }
            };

            Subscription read = RoundTrip(subscription.WriteXml, r => new Subscription(r));

            Assert.Equal("http://127.0.0.1/manager", read.Manager.EndpointAddress.Uri.OriginalString);
            Assert.Equal("warehouse", read.Delivery.DeliveryTo);
            Assert.Equal("urn:pull", read.Delivery.DeliveryMode);
            // ToLocalTime makes the comparison independent of the DateTimeKind the read value
            // carries.
            Assert.Equal(subscription.Expires, read.Expires.ToLocalTime());
            Assert.Equal("Orders", read.SubscriptionTopic);
            Assert.Equal("urn:dialect", read.FilterDialect);
            Assert.Equal(new[] { "a" }, read.CustomFilters);

            // an unknown child is passed over
            Assert.Equal("Orders", Read("<wse:Subscription xmlns:wse='http://schemas.xmlsoap.org/ws/2004/08/eventing'><wse:Other/><wse:SubscriptionTopic>Orders</wse:SubscriptionTopic></wse:Subscription>", r => new Subscription(r)).SubscriptionTopic);
        }

        [Fact]
        public void EmptyRequestsAndTheDeliveryModeFaultDetailReadBack()
        {
            // Each empty request must consume its own element, which leaves the reader at EOF;
            // otherwise the result is false.
            Assert.True(RoundTrip(new GetStatus().WriteXml, r => { new GetStatus().ReadXml(r); return r.EOF; }));
            Assert.True(RoundTrip(new Unsubscribe().WriteXml, r => { new Unsubscribe().ReadXml(r); return r.EOF; }));
            // The fault detail gives back the modes in the order they were given.
            SupportedDeliveryMode modes = RoundTrip(new SupportedDeliveryMode(new List<string> { "urn:push", "urn:pull" }).WriteXml, r => { SupportedDeliveryMode m = new SupportedDeliveryMode(); m.ReadXml(r); return m; });
            Assert.Equal(new[] { "urn:push", "urn:pull" }, modes.Modes);
        }

        [Fact]
        public void ResultsRoundTripTheirExpires()
        {
            Expires expires = new Expires(new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Local));
            // SubscribeResult is read through a constructor; GetStatusResult and RenewResult are
            // read through ReadXml on an empty instance.
            SubscribeResult subscribed = RoundTrip(new SubscribeResult(new SubscriptionManager(new Uri("http://127.0.0.1/m"), new Identifier()), expires).WriteXml, r => new SubscribeResult(r));
            Assert.Equal("http://127.0.0.1/m", subscribed.SubscriptionManager.EndpointAddress.Uri.OriginalString);
            Assert.Equal(expires.Value, subscribed.Expires.Value);

            GetStatusResult status = RoundTrip(new GetStatusResult(expires).WriteXml, r => { GetStatusResult g = new GetStatusResult(); g.ReadXml(r); return g; });
            Assert.Equal(expires.Value, status.Expires.Value);

            RenewResult renewed = RoundTrip(new RenewResult(expires).WriteXml, r => { RenewResult g = new RenewResult(); g.ReadXml(r); return g; });
            Assert.Equal(expires.Value, renewed.Expires.Value);
        }

        [Fact]
        public void SubscriptionEndRoundTripsCodeReasonAndCulture()
        {
            SubscriptionEnd end = new SubscriptionEnd(new SubscriptionManager(new Uri("http://127.0.0.1/m"), new Identifier()),
                SubscriptionEndCode.SourceCanceling, "closing", new CultureInfo("de-DE"));

            SubscriptionEnd read = RoundTrip(end.WriteXml, r => new SubscriptionEnd(r));

            Assert.Equal(SubscriptionEndCode.SourceCanceling, read.Code);
            Assert.Equal("closing", read.Reason);
            // The culture round trips by its name.
            Assert.Equal("de-DE", read.CultureInfo.Name);
        }

        [Fact]
        public void ExpiresReadsDurationsAndDates()
        {
            // Written by hand with a duration instead of a date, in the WS-Eventing namespace
            // taken from the names class.
            Expires duration = RoundTrip(w => w.WriteElementString("Expires", WSEventingNames.WSEvents.Expires.Element.NamespaceURI, "PT1H"), r => new Expires(r));
            // PT1H is taken as an hour from the moment of reading, so a window from 59 to 61
            // minutes after now absorbs the run time.
            Assert.InRange(duration.Value, DateTime.Now.AddMinutes(59), DateTime.Now.AddMinutes(61));
            // An expiry in the future counts as valid.
            Assert.True(duration.IsValidTime(true));

            Expires date = RoundTrip(w => w.WriteElementString("Expires", WSEventingNames.WSEvents.Expires.Element.NamespaceURI, "2001-01-01T00:00:00Z"), r => new Expires(r));
            // The Z suffix makes the value UTC; Value is converted back to UTC for the comparison.
            Assert.Equal(new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc), date.Value.ToUniversalTime());
        }

        [Fact]
        public void MemoryStoresAreSharedByNameAndKeptByTopic()
        {
            string name = Guid.NewGuid().ToString();
            // Two adapters with the same name, different topics and a limit of two.
            MemoryStorageAdapter first = new MemoryStorageAdapter(new HybridDictionary { { "name", name }, { "topic", "A" }, { "maxsubscriptions", "2" } }, null);
            MemoryStorageAdapter second = new MemoryStorageAdapter(new HybridDictionary { { "name", name }, { "topic", "B" }, { "maxsubscriptions", "2" } }, null);
            ResourceDescriptor rd = new ResourceDescriptor(new UniqueId(), DateTime.MaxValue) { Topic = "other" };
            // Created through first, with a descriptor whose topic is "other".
            first.Create(rd, "one");

            // second sees the item, so adapters with the same name share one store.
            Assert.Equal("one", second.Get<string>(rd));
            // The stored topic is that of the creating adapter, A, not the descriptor's.
            Assert.Equal("A", second.GetResourceDescriptor(rd).Topic);
            Assert.Equal(new[] { "one" }, second.Get<string>("A"));
            // Topic B has nothing, although the store is shared.
            Assert.Empty(second.Get<string>("B"));
            // A different name gives a separate, empty store.
            Assert.Empty(new MemoryStorageAdapter(new HybridDictionary { { "name", "x" + name }, { "topic", "A" } }, null).Get<string>("A"));

            second.Create(new ResourceDescriptor(new UniqueId()), "two");
            // The limit of two counts items across the shared store: "one" from first and "two"
            // from second fill it, so the third is refused.
            Assert.Throws<InvalidOperationException>(() => first.Create(new ResourceDescriptor(new UniqueId()), "three"));
            // Delete by topic returns what it removed; only "one" was stored under A.
            Assert.Equal(new[] { "one" }, first.Delete<string>("A"));
            Assert.Null(first.GetResourceDescriptor(rd));
        }

        [Fact]
        public void UnsupportedDeliveryModesAndDialectsFault()
        {
            SupportedDeliveryMode modes = new SupportedDeliveryMode(new List<string> { "urn:push" });
            Assert.True(modes.IsSupported("urn:push", true));
            // A null mode counts as supported.
            Assert.True(modes.IsSupported(null, true));
            // With false, an unsupported mode gives false rather than a fault.
            Assert.False(modes.IsSupported("urn:other", false));

            // A SupportedDialect without dialects faults with FilteringNotSupported; one with
            // dialects faults with FilteringRequestedUnavailable for any other dialect.
            Assert.Equal("FilteringNotSupported",
                Assert.Throws<FaultException<SupportedDialect>>(() => new SupportedDialect().IsSupported("urn:d", true)).Code.SubCode.Name);
            SupportedDialect dialects = new SupportedDialect("urn:d");
            Assert.True(dialects.IsSupported("urn:d", true));
            Assert.Equal("FilteringRequestedUnavailable",
                Assert.Throws<FaultException<SupportedDialect>>(() => dialects.IsSupported("urn:e", true)).Code.SubCode.Name);
        }

        [Fact]
        public void SubscriptionEndCodesAreRecognized()
        {
            Assert.Equal(SubscriptionEndCode.DeliveryFailure, Convert.ToSubscriptionEndCode(new Uri(ProtocolHelper.Namespaces.WSE.DeliveryFailure)));
            Assert.Equal(SubscriptionEndCode.SourceCanceling, Convert.ToSubscriptionEndCode(new Uri("http://schemas.xmlsoap.org/ws/2004/08/eventing/SourceCanceling")));
            Assert.Equal(SubscriptionEndCode.SourceShuttingDown, Convert.ToSubscriptionEndCode(new Uri("http://schemas.xmlsoap.org/ws/2004/08/eventing/SourceShuttingDown")));
            // Any other URI faults.
            Assert.Throws<FaultException>(() => Convert.ToSubscriptionEndCode(new Uri("urn:other")));
        }

        [Fact]
        public void ConfigUtilParsesSettings()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            // n holds "10s", which is not an integer, and m holds "7".
            File.WriteAllText(path, "<configuration><appSettings><add key='n' value='10s'/><add key='m' value='7'/></appSettings></configuration>");
            System.Configuration.ExeConfigurationFileMap map = new System.Configuration.ExeConfigurationFileMap { ExeConfigFilename = path };
            System.Configuration.Configuration configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, System.Configuration.ConfigurationUserLevel.None);

            // A value that does not parse falls back to the default 3.
            Assert.Equal(3, ConfigUtil.GetSetting(configuration, "n", 3));
            Assert.Equal(7, ConfigUtil.GetSetting(configuration, "m", 3));
            Assert.Null(ConfigUtil.GetSetting(configuration, "missing"));
            Assert.Equal("d", ConfigUtil.GetSetting(configuration, "missing", "d"));
            Assert.Equal(TimeSpan.FromSeconds(2), ConfigUtil.GetTimespan("missing", TimeSpan.FromSeconds(2)));
            // Read from the test process's own configuration, which is expected to give 2 s.
            Assert.Equal(TimeSpan.FromSeconds(2), ConfigUtil.GetTimespan("TimerInterval"));
        }

        [Fact]
        public void HeaderCollectionFindsByNameAndNamespace()
        {
            HeaderCollection headers = new HeaderCollection { AddressHeader.CreateAddressHeader("a", "urn:x", "1"), AddressHeader.CreateAddressHeader("a", "urn:y", "2") };
            // Matches name and namespace together, so this finds the second header, not the first
            // one with the same name.
            Assert.Same(headers[1], headers.Find("a", "urn:y", true));
            // With false, a header that is not found gives null.
            Assert.Null(headers.Find("a", "urn:z", false));
            // With true, a header that is not found throws; Assert.Throws requires exactly
            // Exception, not a subclass.
            Assert.Throws<Exception>(() => headers.Find("b", "urn:x", true));
            // A null name throws ArgumentNullException whatever the flag.
            Assert.Throws<ArgumentNullException>(() => headers.Find(null, "urn:x", false));
        }
    }
}
