/*
 * Test helpers shared by the host tests. HostFixture starts one host Program inside the test
 * process and stops it again. Receiver listens on a loopback port and queues the body of each
 * request it gets. Soap.Post wraps a body in a SOAP 1.2 envelope with addressing headers, posts it
 * and returns the reply text. ServiceContext gives direct calls into service classes an
 * OperationContext whose channel reports a chosen local address, and TraceLines collects trace
 * output for as long as it is alive.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.Text;
using System.Threading;

namespace MinoTia.WSEventing.Tests
{
    /// <summary>
    /// Runs the host's Program in this process, with the host's configuration (the tests' own);
    /// one program, as the NotificationWorker of a configuration is one per process.
    /// </summary>
    public class HostFixture : IDisposable
    {
        /// <summary>
        /// Static, so every fixture instance starts and stops the same Program object; the
        /// constructor starts it and Dispose stops it, so a fixture's lifetime brackets one run.
        /// </summary>
        private static Host.Program _program = new Host.Program();

        public HostFixture()
        {
            _program.Start(Minotia.Configuration.ConfigurationManager.GetCurrentServiceConfiguration());
        }

        public void Dispose()
        {
            _program.Stop();
        }
    }

    /// <summary>
    /// A push receiver on this machine: keeps each message body it is sent.
    /// </summary>
    public class Receiver : IDisposable
    {
        private HttpListener _listener;
        /// <summary>
        /// The listener thread fills this and Next drains it, so tests read bodies in the order
        /// they arrived.
        /// </summary>
        public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();
        public readonly string Address;

        public Receiver(int port)
        {
            Address = "http://127.0.0.1:" + port + "/receiver/";
        }

        public Receiver Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(Address);
            _listener.Start();
            // The background thread handles one request at a time until Dispose closes the
            // listener. GetContext then throws, and the empty catch ends the thread. As a
            // background thread, it does not keep the test process alive.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = _listener.GetContext();
                        Messages.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                        // Every request gets an empty SOAP 1.2 envelope back, so the sender sees a
                        // successful reply.
                        byte[] reply = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope'><s:Body/></s:Envelope>");
                        context.Response.ContentType = "application/soap+xml; charset=utf-8";
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            // Returning itself lets construction and start fit in one using statement.
            return this;
        }

        public string Next(int seconds)
        {
            string message;
            // Waits up to the given number of seconds; on timeout, message stays null, which tests
            // assert to show that nothing was delivered.
            Messages.TryTake(out message, TimeSpan.FromSeconds(seconds));
            return message;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// SOAP 1.2 requests to the host's services, as the README's curl examples send them.
    /// </summary>
    public static class Soap
    {
        public static string Post(string address, string action, string body, string headers = "")
        {
            // headers is inserted as raw text after To, so callers pass whole header elements,
            // such as a SubscriptionTopic element.
            string envelope = "<s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope' xmlns:a='http://www.w3.org/2005/08/addressing'><s:Header>"
                + "<a:Action s:mustUnderstand='1'>" + action + "</a:Action><a:To s:mustUnderstand='1'>" + address + "</a:To>" + headers
                + "</s:Header><s:Body>" + body + "</s:Body></s:Envelope>";
            using (WebClient client = new WebClient())
            {
                // With no proxy, loopback requests go straight to the host.
                client.Proxy = null;
                client.Headers[HttpRequestHeader.ContentType] = "application/soap+xml; charset=utf-8";
                try
                {
                    return client.UploadString(address, envelope);
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // A SOAP fault comes back with an HTTP error status, which WebClient raises as
                    // a WebException. Its body is returned like a normal reply so tests can
                    // inspect it. Errors that carry no response, such as a refused connection,
                    // still propagate.
                    return new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                }
            }
        }
    }

    /// <summary>
    /// An operation context whose channel has the given local address, as a service operation's
    /// has, for calling the services' classes in this process.
    /// </summary>
    public class ServiceContext : RealProxy
    {
        /// <summary>
        /// The address this context reports as the channel's LocalAddress.
        /// </summary>
        private EndpointAddress _local;

        private ServiceContext(string local)
            : base(typeof(IContextChannel))
        {
            _local = new EndpointAddress(local);
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            // Every member of the proxied IContextChannel comes through here. Only the
            // LocalAddress getter returns a value; every other call returns null.
            return new ReturnMessage(call.MethodName == "get_LocalAddress" ? _local : null, null, 0, null, call);
        }

        public static OperationContextScope Enter(string local)
        {
            // Disposing the returned scope restores the previous OperationContext.Current, so
            // callers wrap their service calls in using.
            return new OperationContextScope((IContextChannel)new ServiceContext(local).GetTransparentProxy());
        }
    }

    /// <summary>
    /// Keeps the trace lines written while it is listening.
    /// </summary>
    public class TraceLines : TraceListener
    {
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public TraceLines()
        {
            // Registers itself in the global listener list, so it also captures lines written by
            // other threads, such as the worker's, until it is disposed.
            Trace.Listeners.Add(this);
        }

        public override void Write(string message)
        {
            Lines.Enqueue(message);
        }

        public override void WriteLine(string message)
        {
            Lines.Enqueue(message);
        }

        protected override void Dispose(bool disposing)
        {
            // Unregisters before the base disposal so that no further line is queued into a
            // released listener.
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
