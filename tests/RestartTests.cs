using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace MinoTia.WSEventing.Tests
{
    /// <summary>
    /// The host as the program runs it: its own process, started and stopped.
    /// </summary>
    [Collection("Database")]
    public class RestartTests
    {
        private static Process StartHost(StringBuilder output)
        {
            Process host = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MinoTia.WSEventing.Host.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            host.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            host.BeginOutputReadLine();
            for (int i = 0; i < 100 && !output.ToString().Contains("Started NotificationWorker"); i++)
            {
                Thread.Sleep(200);
            }
            return host;
        }

        private static void StopHost(Process host)
        {
            host.StandardInput.Close();
            Assert.True(host.WaitForExit(20000));
        }

        [Fact]
        public void StoredSubscriptionsComeBackAfterARestartAndPushesGoOn()
        {
            StringBuilder output = new StringBuilder();
            using (Receiver receiver = new Receiver(9110).Start())
            {
                Process host = StartHost(output);
                string subscribed = Soap.Post("http://127.0.0.1:8105/subscriptions", "http://tempuri.org/ISubscriptionAdministration/Subscribe",
                    "<Subscribe xmlns='http://tempuri.org/'><subscription><wse:Subscription xmlns:wse='http://schemas.xmlsoap.org/ws/2004/08/eventing'>"
                    + "<wse:Delivery Mode='" + HostTests.Push + "'><wse:NotifyTo><a:Address>" + receiver.Address + "</a:Address></wse:NotifyTo></wse:Delivery>"
                    + "<wse:Expires>2100-01-01T00:00:00Z</wse:Expires></wse:Subscription></subscription></Subscribe>");
                Assert.Contains("SubscribeResult>urn:uuid:", subscribed);
                StopHost(host);

                output.Clear();
                host = StartHost(output);
                try
                {
                    Assert.Contains(receiver.Address, Soap.Post("http://127.0.0.1:8105/subscriptions", "http://tempuri.org/ISubscriptionAdministration/ListSubscriptions",
                        "<ListSubscriptions xmlns='http://tempuri.org/'/>"));
                    HostTests.Notify(10);
                    Assert.Contains("<Id>10</Id>", receiver.Next(20));
                }
                finally
                {
                    StopHost(host);
                }
            }
        }
    }
}
