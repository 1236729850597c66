/*
 * Runs the built host executable under mono as a separate process and reaches it only over HTTP
 * and through the database. StartHost launches the host and waits for its start line; StopHost
 * closes the host's standard input and waits for it to exit. One test stops and restarts the host
 * to check that stored subscriptions come back and still get pushes. The other registers a custom
 * filter dialect in the database and checks that only the matching notification is stored,
 * rewritten by OrderTranslator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MinoTia.WSEventing.Adapters;
using Xunit;

namespace MinoTia.WSEventing.Tests
{
    /// <summary>
    /// The host as the program runs it: its own process, started and stopped.
    /// </summary>
    [Collection("Database")]
    public class HostProcessTests
    {
        private static Process StartHost(StringBuilder output)
        {
            // Standard input is redirected only so StopHost can close it; output is redirected to
            // watch for the start line.
            Process host = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MinoTia.WSEventing.Host.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            // Output lines arrive on another thread, hence the lock on the shared builder.
            host.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            host.BeginOutputReadLine();
            // Polls up to 100 × 200 ms, about 20 s. If the line never shows, the host is returned
            // anyway, and the later calls fail instead.
            for (int i = 0; i < 100 && !output.ToString().Contains("Started NotificationWorker"); i++)
            {
                Thread.Sleep(200);
            }
            return host;
        }

        private static void StopHost(Process host)
        {
            // Closing standard input is the signal the tests use to stop the host, which must then
            // exit within 20 s.
            host.StandardInput.Close();
            Assert.True(host.WaitForExit(20000));
        }

        [Fact]
        public void StoredSubscriptionsComeBackAfterARestartAndPushesGoOn()
        {
            StringBuilder output = new StringBuilder();
            // The receiver starts before the host and outlives both host runs, so the push after
            // the restart has somewhere to go.
            using (Receiver receiver = new Receiver(9110).Start())
            {
                Process host = StartHost(output);
                string subscribed = Soap.Post("http://127.0.0.1:8105/subscriptions", "http://tempuri.org/ISubscriptionAdministration/Subscribe",
                    "<Subscribe xmlns='http://tempuri.org/'><subscription><wse:Subscription xmlns:wse='http://schemas.xmlsoap.org/ws/2004/08/eventing'>"
                    + "<wse:Delivery Mode='" + HostTests.Push + "'><wse:NotifyTo><a:Address>" + receiver.Address + "</a:Address></wse:NotifyTo></wse:Delivery>"
                    + "<wse:Expires>2100-01-01T00:00:00Z</wse:Expires></wse:Subscription></subscription></Subscribe>");
                // The Subscribe reply carries the new identifier as a urn:uuid.
                Assert.Contains("SubscribeResult>urn:uuid:", subscribed);
                StopHost(host);

                // Cleared so that the second StartHost waits for the restarted host's start line
                // rather than finding the first run's.
                output.Clear();
                host = StartHost(output);
                try
                {
                    Assert.Contains(receiver.Address, Soap.Post("http://127.0.0.1:8105/subscriptions", "http://tempuri.org/ISubscriptionAdministration/ListSubscriptions",
                        "<ListSubscriptions xmlns='http://tempuri.org/'/>"));
                    // Id 10 is sent only after the restart, so receiving it shows that the
                    // reloaded subscription is live.
                    HostTests.Notify(10);
                    Assert.Contains("<Id>10</Id>", receiver.Next(20));
                }
                finally
                {
                    StopHost(host);
                }
            }
        }

        [Fact]
        public void CustomDialectSubscriptionGetsMatchingNotificationsTranslated()
        {
            // Maps the dialect to OrderTranslator in this test assembly and gives it two filter
            // rows, 801 on Id and 802 on Status, both in the urn:orders namespace with alias o.
            SqlStorageTests.Sql("INSERT INTO wsev.FILTER_DIALECT (FILTER_DIALECT, CUSTOM_ACTION_ASSEMBLY, CUSTOM_ACTION) VALUES ('urn:dialect:orders', 'MinoTia.WSEventing.Tests', 'MinoTia.WSEventing.Tests.OrderTranslator');"
                + "INSERT INTO wsev.FILTERS (FILTER_ID, FILTER_DIALECT, FILTER_XPATH, FILTER_NS, FILTER_NS_ALIAS) VALUES (801, 'urn:dialect:orders', '//o:Id', 'urn:orders', 'o'), (802, 'urn:dialect:orders', '//o:Status', 'urn:orders', 'o');");
            StringBuilder output = new StringBuilder();
            Process host = StartHost(output);
            try
            {
                // Mono's formatter wants the Subscribe body inside an element of its own, and can't write the reply
                Soap.Post(HostTests.Eventing, "http://schemas.xmlsoap.org/ws/2004/08/eventing/Subscribe",
                    "<wse:SubscribeRequest xmlns:wse='http://schemas.xmlsoap.org/ws/2004/08/eventing'><wse:Subscribe><wse:Subscribe><wse:Delivery Mode='" + HostTests.Pull
                    + "'><wse:DeliveryTo>custom-test</wse:DeliveryTo></wse:Delivery><wse:Expires>PT1H</wse:Expires>"
                    + "<wse:Filter Dialect='urn:dialect:orders'><CustomFilter>7</CustomFilter><CustomFilter>gold</CustomFilter></wse:Filter></wse:Subscribe></wse:Subscribe></wse:SubscribeRequest>",
                    "<SubscriptionTopic xmlns='http://www.MinoTia.net/schemas/sb/2004/08/servicebus'>Orders</SubscriptionTopic>");
                // Order 8 has the matching status but a different Id. The test expects only order
                // 7 to be stored, so both custom filter values, 7 and gold, have to match.
                Soap.Post(HostTests.Dispatcher, "urn:orders/Created", "<Order xmlns='urn:orders'><Id>8</Id><Status>gold</Status></Order>");
                Soap.Post(HostTests.Dispatcher, "urn:orders/Created", "<Order xmlns='urn:orders'><Id>7</Id><Status>gold</Status></Order>");
                List<PersistedMessage> stored = null;
                // Polls up to 40 × 250 ms, about 10 s, until the pull store holds something for
                // custom-test.
                for (int i = 0; i < 40 && stored == null; i++)
                {
                    Thread.Sleep(250);
                    stored = MessageUtil.GetAllMessagesToShow("custom-test");
                }
                // The host's output becomes the failure message, to show why nothing was stored.
                Assert.True(stored != null, output.ToString());
                // Single also fails if order 8 was stored as well.
                Assert.Contains("<Status>gold for custom-test</Status>", stored.Single().Message);
                Assert.Contains("<Id>7</Id>", stored.Single().Message);
            }
            finally
            {
                StopHost(host);
            }
        }
    }

    /// <summary>
    /// The custom action of the test dialect: marks the status with the delivery address.
    /// </summary>
    public class OrderTranslator
    {
        public string Translate(string text, string endpoint)
        {
            // Only the exact text "<Status>gold</Status>" is changed. For endpoint "custom-test"
            // it becomes "<Status>gold for custom-test</Status>"; any other text comes back
            // unchanged.
            return text.Replace("<Status>gold</Status>", "<Status>gold for " + endpoint + "</Status>");
        }
    }
}
