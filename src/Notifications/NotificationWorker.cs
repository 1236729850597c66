/*
 * Starts and stops the delivery threads for one configuration file. StartService registers the
 * worker under its configuration path and launches RunWorker, which reads the endpoint list from
 * the data store and starts one EndpointWorker thread per endpoint. The running flag, the poll
 * interval, the worker registry and the thread list are static, so every NotificationWorker in the
 * process shares them, and StopService ends the threads of all workers. SetConfiguration, if used,
 * must come before StartService; otherwise the executable's own configuration is opened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using MinoTia.WSEventing.Common;
using MinoTia.WSEventing.DAL;
using MinoTia.WSEventing.DTO;
using System.Configuration;
using Minotia.Configuration;
using Configuration = System.Configuration.Configuration;

namespace MinoTia.WSEventing.Notifications
{
    /// <summary>
    /// Notification worker loads the endpoints found in the source configuration and
    /// starts a separate thread for each of them to deliver its associated messages.
    /// The threads run until the service is stopped.
    /// </summary>
    public class NotificationWorker : IService
    {
        /// <summary>
        /// Static, so setting it in any worker's RunWorker or StopService affects the endpoint
        /// loops of all workers.
        /// </summary>
        private static bool _running;
        /// <summary>
        /// Set once the endpoint list is read; RefreshSubscriptions clears it to force a reload.
        /// </summary>
        private bool loadedEndpoints;
        internal Configuration _configuration = null;
        private static Dictionary<string, NotificationWorker> _workers = new Dictionary<string, NotificationWorker>();
        /// <summary>
        /// Poll wait in seconds, shared by all workers. Only a StartService that finds it still 0
        /// reads the setting, so the first worker's value wins.
        /// </summary>
        private static int interval = 0;
        private static List<Thread> WorkingThreads = new List<Thread>();

        /// <summary>
        /// Sets configuration object prior to start.
        /// </summary>
        /// <param name="configuration"></param>
        public void SetConfiguration(Configuration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Starts new thread to deliver all messages
        /// </summary>
        public void StartService()
        {
            if (_configuration == null)
            {
                _configuration = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            }


            lock (_workers)
            {
                // A second worker started with the same path is not registered, so Instance keeps
                // returning the first one.
                if (!_workers.ContainsKey(_configuration.FilePath))
                {
                    _workers.Add(_configuration.FilePath, this);
                }
            }

            TraceUtil.LogText(string.Format("Started NotificationWorker with configuration: {0}", _configuration.FilePath));

            if (interval == 0)
            {
                // Falls back to 10 seconds when TimerInterval is not set.
                interval = ConfigUtil.GetSetting(_configuration, "TimerInterval", 10);
            }

            lock (WorkingThreads)
            {
                try
                {
                    // This thread only loads the endpoints and starts their threads, so it ends
                    // soon after, but it is still tracked for StopService.
                    ThreadStart threadDelegate = RunWorker;
                    Thread worker = new Thread(threadDelegate);
                    worker.Start();

                    WorkingThreads.Add(worker);
                }
                catch (Exception ex)
                {
                    TraceUtil.LogException(ex, "Exception in starting service");
                }
            }
        }

        /// <summary>
        /// Set stopped flag
        /// </summary>
        public void StopService()
        {
            // Clearing the static flag first lets every EndpointWorker loop exit at its next check
            // before the threads are aborted.
            _running = false;

            if (WorkingThreads == null)
                return;

            lock (WorkingThreads)
            {
                if (WorkingThreads.Count == 0)
                    return;

                foreach (Thread thread in WorkingThreads)
                {
                    // Waits up to 10 × 50 ms = 500 ms while the thread is still running or
                    // sleeping, then aborts it anyway. An endpoint thread in its Interval sleep is
                    // usually still sleeping at that point.
                    for (int i = 0; i < 10 && ShouldAbortThread(thread); i++)
                    {
                        Thread.Sleep(50);
                    }

                    try
                    {
                        thread.Abort();
                    }
                    catch (Exception ex)
                    {
                        TraceUtil.LogException(ex, "Exception in stopping service");
                    }
                }

                WorkingThreads.Clear();
            }
        }

        /// <summary>
        /// Returns the worker registered for this configuration path, or null if none was started
        /// with it.
        /// </summary>
        public static NotificationWorker Instance(string configurationPath)
        {
            if (!_workers.ContainsKey(configurationPath))
                return null;
            return _workers[configurationPath];
        }

        /// <summary>
        /// True while the thread is running, sleeping, waiting or suspended; StopService keeps
        /// waiting as long as this holds.
        /// </summary>
        private static bool ShouldAbortThread(Thread thread)
        {
            return (thread.ThreadState == System.Threading.ThreadState.Running
                                   || thread.ThreadState == System.Threading.ThreadState.StopRequested
                                   || thread.ThreadState == System.Threading.ThreadState.Suspended
                                   || thread.ThreadState == System.Threading.ThreadState.SuspendRequested
                                   || thread.ThreadState == System.Threading.ThreadState.WaitSleepJoin);
        }

        /// <summary>
        /// Threaded code
        /// </summary>
        private void RunWorker()
        { 
            // Also turns the static flag back on after an earlier StopService, for this worker and
            // every other one.
            _running = true;

            while (!loadedEndpoints)
            {
                try
                {
                    // A failed read leaves loadedEndpoints false, so the loop logs, waits Interval
                    // seconds and tries again until the store answers.
                    Endpoints endpoints = WSEventingDAL.Instance(_configuration.FilePath).GetData<Endpoints>();
                    TraceUtil.LogText("found " + endpoints.ENDPOINTS.Rows.Count + " endpoints using " + _configuration.FilePath);
                    // Set before the threads start, so a later error in this pass is not followed
                    // by a reload.
                    loadedEndpoints = true;
                    
                    if (endpoints.ENDPOINTS.Rows.Count == 0)
                        break;

                    lock (WorkingThreads)
                    {
                        foreach (Endpoints.ENDPOINTSRow endpoint in endpoints.ENDPOINTS.Rows)
                        {
                            try
                            {
                                // Each row's name selects the client endpoint and its uri gives
                                // the delivery address; a row that fails to start is logged and
                                // skipped.
                                EndpointWorker endpointWorker = new EndpointWorker(endpoint.name, endpoint.uri, this);
                                ThreadStart threadDelegate = new ThreadStart(endpointWorker.DoWork);
                                var msgSenderThread = new Thread(threadDelegate);

                                msgSenderThread.Start();

                                WorkingThreads.Add(msgSenderThread);
                            }
                            catch (Exception ex)
                            {
                                TraceUtil.LogException(
                                    ex, string.Format("Failed to start EndpointWorker({0}, {1}", endpoint.uri, _configuration.FilePath));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    TraceUtil.LogException(ex, "NotificationWorker.RunWorker(). Exception in loading endpoints");
                    Thread.Sleep(new TimeSpan(0, 0, interval));      //time to wait for a next processing batch
                }
            }
        }

        #region Internals
        internal bool Running
        {
            get { return _running; }
        }

        internal int Interval
        {
            get { return interval; }
        }

        internal string ConfigurationPath
        {
            get { return _configuration.FilePath; }
        }
        #endregion

        public void AddSubscription(Subscription sub)
        {
            // DeliveryTo, or else the NotifyTo URI, is passed as the endpoint URI with no name.
            // That thread therefore uses the "http" client endpoint, and the value must parse as
            // an absolute URI.
            string endpointName = sub.Delivery.DeliveryTo;
            if (string.IsNullOrEmpty(endpointName))
                endpointName = sub.Delivery.NotifyTo.Uri.ToString();

            EndpointWorker endpointWorker = new EndpointWorker(endpointName, this);
            ThreadStart threadDelegate = new ThreadStart(endpointWorker.DoWork);
            var msgSenderThread = new Thread(threadDelegate);

            msgSenderThread.Start();

            lock (WorkingThreads)
            {
                WorkingThreads.Add(msgSenderThread);
            }
        }

        /// <summary>
        /// StopService ends the threads of every worker, not only this one. StartService then
        /// reloads this worker's endpoints, while the interval keeps its earlier value.
        /// </summary>
        public void RefreshSubscriptions()
        {
            this.StopService();
            loadedEndpoints = false;
            this.StartService();
        }
    }
}
