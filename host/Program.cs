/*
 * Hosts the configured WCF services and a worker in one console process until it is asked to stop.
 * Main calls Start, then blocks on a single event that either of two background threads sets: one
 * when standard input reaches its end, the other on SIGTERM or SIGINT. Stop then undoes Start in
 * reverse order, stopping the worker before closing the hosts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Threading;
using MinoTia.WSEventing.Notifications;
using Mono.Unix;
using Mono.Unix.Native;

namespace MinoTia.WSEventing.Host
{
    /// <summary>
    /// Opens every service of the project named in the configuration and runs the
    /// NotificationWorker, until the end of input or SIGTERM.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Filled by Start in configuration order and walked by Stop to close each host.
        /// </summary>
        private List<ServiceHost> _hosts = new List<ServiceHost>();
        private IService _worker = new NotificationWorker();

        public static int Main(string[] args)
        {
            Program program = new Program();
            program.Start(Minotia.Configuration.ConfigurationManager.GetCurrentServiceConfiguration());

            ManualResetEvent stop = new ManualResetEvent(false);
            // Both waiters are background threads, so the one still waiting does not keep the
            // process alive after Main returns.
            new Thread(() => { Console.In.ReadToEnd(); stop.Set(); }) { IsBackground = true }.Start();
            new Thread(() => { UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) }); stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();

            program.Stop();
            return 0;
        }

        /// <summary>
        /// Opens a service host for each service of the configuration, then starts the worker.
        /// </summary>
        public void Start(Configuration configuration)
        {
            // Walks the services listed under system.serviceModel in the given configuration; a
            // configuration with no services opens no host but still starts the worker.
            foreach (ServiceElement service in ServiceModelSectionGroup.GetSectionGroup(configuration).Services.Services)
            {
                // The service name must be a full type name in the assembly that defines IService;
                // with throwOnError true, an unknown name throws TypeLoadException out of Start,
                // and hosts opened before it stay open.
                ServiceHost host = new ServiceHost(typeof(IService).Assembly.GetType(service.Name, true));
                host.Open();
                _hosts.Add(host);
                foreach (var endpoint in host.Description.Endpoints)
                {
                    // Prints once per endpoint, after Open, so the addresses shown are those of
                    // the running host.
                    Console.WriteLine("{0} on {1}", service.Name, endpoint.Address.Uri);
                }
            }
            // The worker gets the configuration before StartService, and only after every host has
            // opened.
            _worker.SetConfiguration(configuration);
            _worker.StartService();
        }

        public void Stop()
        {
            _worker.StopService();
            foreach (ServiceHost host in _hosts)
            {
                host.Close();
            }
        }
    }
}
