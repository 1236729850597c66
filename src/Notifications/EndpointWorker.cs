/*
 * Runs the delivery loop for one endpoint URI on its own thread. It takes the next stored message
 * for that URI and sends it as a request over a channel built from a named client endpoint in the
 * configuration; it deletes the message on success, and on a fault or exception requeues it with a
 * new send time and waits. The owning NotificationWorker supplies shared state: Running ends the
 * loop, Interval sets every wait in seconds, and the configuration path locates the message store
 * and the WCF client settings. Factory and channel are reused across messages and rebuilt only
 * when opening fails.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Threading;
using MinoTia.Security.Audit;
using MinoTia.Security.Audit.Message;
using AuditLevel = MinoTia.Security.Audit.AuditLevel;
using MinoTia.WSEventing.Adapters;
using MinoTia.WSEventing.Common;
using System.Configuration;
using Minotia.Configuration;
using System.Collections.Generic;

namespace MinoTia.WSEventing.Notifications
{
    /// <summary>
    /// Delivers messages to a specific endpoint (uri)
    /// </summary>
    public class EndpointWorker
    {
        /// <summary>
        /// Address that messages are read for and sent to; it must parse as an absolute URI when
        /// DoWork starts.
        /// </summary>
        string _endpointUri;
        /// <summary>
        /// Client endpoint name in the configuration file; null or empty means "http".
        /// </summary>
        string _endpointName;
        /// <summary>
        /// Owning worker, read on every pass for Running, Interval, ConfigurationPath and its
        /// configuration object.
        /// </summary>
        private NotificationWorker _worker;
        /// <summary>
        /// Used when only an address is known; DoWork then uses the "http" client endpoint.
        /// </summary>
        public EndpointWorker(string endpointUri, NotificationWorker worker)
            : this(null, endpointUri, worker)
        {
        }

        public EndpointWorker(string endpointName, string endpointUri, NotificationWorker worker)
        {
            _endpointName = endpointName;
            _endpointUri = endpointUri;
            _worker = worker;
        }

        /// <summary>
        /// Closes an open channel when the queue is empty, ignoring errors. WCF cannot reopen a
        /// closed channel, so the next Open call on it fails and falls into its recreate branch.
        /// </summary>
        void Close(IRequestChannel channel)
        {
            if (channel != null &&
                channel.State != CommunicationState.Closed &&
                channel.State != CommunicationState.Closing)
            {
                try
                {
                    channel.Close();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Opens the channel unless it is already opening or opened, and returns null on success.
        /// If opening throws, the channel is aborted and replaced, through ref, with a new one from
        /// cf, which is opened once. The exception from that second attempt is returned rather than
        /// thrown. A null channel is left alone and counts as success.
        /// </summary>
        Exception Open(ref IRequestChannel channel, CustomClientChannel<IOneWay> cf)
        {
            if (channel != null &&
                channel.State != CommunicationState.Opening &&
                channel.State != CommunicationState.Opened)
            {
                try
                {
                    channel.Open();
                }
                catch
                {
                    // if the saved channel is faulted, abort it and reauth
                    //
                    try
                    {
                        channel.Abort();
                        channel = cf.CreateChannel();
                        channel.Open();
                    }
                    catch (Exception ex)
                    {
                        // reauth failed...shoot for a WCF reauth
                        //
                        return ex;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Closes the channel if it is still open, then disposes the factory. Every error is
        /// swallowed because both objects are discarded afterwards.
        /// </summary>
        void Dispose(IRequestChannel channel, CustomClientChannel<IOneWay> cf)
        {
            if (channel != null &&
                channel.State != CommunicationState.Closed &&
                channel.State != CommunicationState.Closing)
            {
                try
                {
                    channel.Close();
                }
                catch
                {

                }
            }

            if (cf != null)
            {
                try
                {
                    ((IDisposable)cf).Dispose();
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// A separate thread per endpoint is created to deliver messages;
        /// the thread runs until the notification worker is stopped
        /// </summary>
        public void DoWork()
        {
            //if the sendEndpointName is not presented in the database then
            //assume 'http' endpointname
            var clientEndpointName = string.IsNullOrEmpty(_endpointName) ? "http" : _endpointName;
            // The address, its identity from the configuration and the client endpoint name are
            // fixed once, before the loop, so a bad URI or an unreadable configuration throws out
            // of DoWork before any message is read.
            EndpointAddress ea = new EndpointAddress(new Uri(this._endpointUri), GetIdentity(clientEndpointName, _worker.ConfigurationPath), new AddressHeaderCollection());
            // Created lazily on the first message and reused until an open failure forces a
            // rebuild.
            CustomClientChannel<IOneWay> cf = null;
            IRequestChannel channelClient = null;

            // Checked once per pass, so a stop takes effect only after the current send or sleep
            // finishes.
            while (_worker.Running)
            {
                MessageStorage messageStorage = null;

                try
                {
                    // A read failure is logged and treated like an empty queue.
                    messageStorage = MessageUtil.GetMessageToSend(this._endpointUri, _worker._configuration);
                }
                catch (Exception exMsg)
                {
                    TraceUtil.LogException(exMsg, "Exception in DoWork endpoint " + this._endpointUri);
                }

                if (messageStorage == null)
                {
                    // there are no messages - close the channel and wait
                    //
                    Close(channelClient);
                    // Waits Interval seconds, for example 10 with the default TimerInterval,
                    // before polling again.
                    Thread.Sleep(new TimeSpan(0, 0, _worker.Interval));
                }
                else
                {
                    try
                    {
                        // messages to send in the queue, we need to set up the channel to remote endpoint
                        //
                        if(cf == null)
                            cf = new CustomClientChannel<IOneWay>(clientEndpointName, ea, _worker.ConfigurationPath);

                        // A channel left closed by the idle branch is kept here and reopened
                        // through Open's recreate path.
                        if (channelClient == null)
                            channelClient = cf.CreateChannel();

                        var openException = Open(ref channelClient, cf);
                        if (openException != null)
                        {
                            // channel was bad AND failed reauth, do real WCF enpoint reauth
                            //
                            // dispose of channels
                            //
                            Dispose(channelClient, cf);

                            //
                            // issue actual endpoint auth with WCF
                            //
                            cf = new CustomClientChannel<IOneWay>(clientEndpointName, ea, _worker.ConfigurationPath);
                            // The freshly built factory and channel get one last open; if it
                            // fails, the error is thrown to the outer catch, which logs, audits
                            // and sleeps.
                            channelClient = cf.CreateChannel();

                            // exceptions on open at this point are real failures
                            //
                            Exception retryException = Open(ref channelClient, cf);
                            if (retryException != null)
                                throw retryException;
                        }
                        
                        // kind of yucky, but it works
                        //
                        Exception commException = null;

                        // The request is made from a buffered copy, because a WCF Message can be
                        // read only once.
                        using (System.ServiceModel.Channels.MessageBuffer bmc = messageStorage.Message.CreateBufferedCopy(Int32.MaxValue))
                        {
                            System.ServiceModel.Channels.Message m = bmc.CreateMessage();
                            try
                            {
                                Message response = channelClient.Request(m);
                                // A fault reply is audited here rather than in finally, because
                                // commException stays null on this path.
                                if (response.IsFault)
                                {
                                    // SOAPFault returned, handle it
                                    //
                                    MessageBuffer fault = response.CreateBufferedCopy(Int32.MaxValue);
                                    // The fault text is traced and then parsed by
                                    // GetFaultExceptionMessage for the audit entry, prefixed with
                                    // this endpoint.
                                    string message = fault.CreateMessage().ToString();
                                    TraceUtil.LogFaultException(message, "Exception in DoWork endpoint " + this._endpointUri);

                                    #region Auditing

                                    AuditLevel level = AuditLevel.Error;
                                    AuditFacility facility = AuditFacility.ApplServer;

                                    AuditMessage am = AuditUtil.CreateErrorMessage();
                                    Dictionary<string, object> dictionary = (Dictionary<string, object>)InstantHelper.BuildContractDictionary(
                                        "Exception",
                                        AuditUtil.GetExceptionStringWithEndpoint(AuditUtil.GetFaultExceptionMessage(message), new System.Uri(this._endpointUri)));

                                    AuditUtil.LogMessage(
                                        level, 
                                        facility, 
                                        am, 
                                        dictionary);

                                    #endregion

                                    // update the message timestamp so we don't get in an endless loop on bad message
                                    messageStorage.LastSendTime = DateTime.Now;
                                    // Unlike the exception paths below, this path leaves the
                                    // priority as it was.
                                    MessageUtil.UpdateMessageSendTimeAndPriority(
                                        messageStorage,
                                        _worker.ConfigurationPath);

                                    // pause to allow a fix in the bad confio
                                    //
                                    Thread.Sleep(new TimeSpan(0, 0, _worker.Interval));

                                }
                                else
                                {
                                    // Only a non-fault reply removes the message from the store.
                                    MessageUtil.DeleteMessage(
                                        messageStorage.MessageId,
                                        _worker.ConfigurationPath);
                                }
                            }
                            catch (CommunicationException ex)
                            {
                                // channel is bad, requeue message
                                //
                                commException = ex;
                                messageStorage.LastSendTime = DateTime.Now;
                                // Communication failures requeue the message with High priority
                                // and other exceptions with Medium; both paths also stamp the send
                                // time and wait Interval seconds.
                                messageStorage.Priority = (byte)MessagePriority.High;

                                MessageUtil.UpdateMessageSendTimeAndPriority(
                                    messageStorage,
                                    _worker.ConfigurationPath);

                                // pause to allow a fix to the remote endpoint
                                //
                                Thread.Sleep(new TimeSpan(0, 0, _worker.Interval));
                            }
                            catch (Exception ex)
                            {
                                // exception that needs to be logged, requeue message
                                //
                                commException = ex;
                                // This catch also receives failures from the fault handling above,
                                // such as a store update that throws.
                                messageStorage.LastSendTime = DateTime.Now;
                                messageStorage.Priority = (byte)MessagePriority.Medium;

                                MessageUtil.UpdateMessageSendTimeAndPriority(
                                    messageStorage,
                                    _worker.ConfigurationPath);

                                // pause to allow a fix in the remote endpoint
                                //
                                Thread.Sleep(new TimeSpan(0, 0, _worker.Interval));
                            }
                            finally
                            {
                                // Runs after the catch blocks, so logging and auditing happen
                                // after their sleep. commException is set only for thrown
                                // exceptions, never for fault replies.
                                if (commException != null)
                                {
                                    TraceUtil.LogException(commException, "Exception in DoWork endpoint " + this._endpointUri);

                                    #region Auditing
                                    AuditLevel level = AuditLevel.Error;
                                    AuditFacility facility = AuditFacility.ApplServer;

                                    AuditMessage am = AuditUtil.CreateErrorMessage();
                                    Dictionary<string, object> dictionary = (Dictionary<string, object>)InstantHelper.BuildContractDictionary(
                                        "Exception",
                                        AuditUtil.GetExceptionStringWithEndpoint(AuditUtil.GetExceptionString(commException), new System.Uri(this._endpointUri)));

                                    AuditUtil.LogMessage(
                                        level,
                                        facility,
                                        am,
                                        dictionary);
                                    #endregion
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // something outside of net bad happening here
                        //
                        // back off and pick up on next sweep, otherwise
                        // this thread will spin tightly unabashedly
                        //
                        TraceUtil.LogException(ex, "EndpointWorker.DoWork()", string.Format("\nEndpoint address: {0}\nConfiguration path: {1}\nClient endpoint name: {2}", this._endpointUri, _worker.ConfigurationPath, clientEndpointName));
                        // Reached for failures outside the send itself, such as building or
                        // opening the channel or a requeue update that throws. The message stays
                        // stored and is tried again on a later pass.
                        AuditLogger.LogMessage(AuditLevel.Error, AuditFacility.ApplServer, "WSEV", "WSEV> " + AuditUtil.GetExceptionString(ex), null);
                        Thread.Sleep(new TimeSpan(0, 0, _worker.Interval));
                    }
                }
            }

            // Runs once Running turns false and the loop exits, releasing whatever channel and
            // factory are still held.
            Dispose(channelClient, cf);
        }

        /// <summary>
        /// Opens the configuration file at the given path and scans its system.serviceModel client
        /// endpoints for the first one with this name, then returns that endpoint's identity. It
        /// returns null when no endpoint matches, which leaves the address without an identity.
        /// </summary>
        EndpointIdentity GetIdentity(string clientEndpointName, string configurationPath)
        {
            // Get configuration from the given path
            var configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = configurationPath;
            System.Configuration.Configuration configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            var group = ServiceModelSectionGroup.GetSectionGroup(configuration);
            foreach (ChannelEndpointElement endpoint in group.Client.Endpoints)
            {
                if (clientEndpointName == endpoint.Name)
                {
                    return GetIdentity(endpoint.Identity);
                }
            }

            return null;
        }
        /// <summary>
        /// Takes the first non-empty identity kind in the order UPN, SPN, DNS, RSA, certificate,
        /// and returns null when all of them are empty.
        /// </summary>
        EndpointIdentity GetIdentity(IdentityElement element)
        {
            if (element.UserPrincipalName.Value != String.Empty)
            {
                return EndpointIdentity.CreateUpnIdentity(element.UserPrincipalName.Value);
            }
            if (element.ServicePrincipalName.Value != String.Empty)
            {
                return EndpointIdentity.CreateSpnIdentity(element.ServicePrincipalName.Value);
            }
            if (element.Dns.Value != String.Empty)
            {
                return EndpointIdentity.CreateDnsIdentity(element.Dns.Value);
            }
            if (element.Rsa.Value != String.Empty)
            {
                return EndpointIdentity.CreateRsaIdentity(element.Rsa.Value);
            }
            if (element.Certificate.EncodedValue != String.Empty)
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2Collection supportingCertificates = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
                // The certificate value is base64. The first imported certificate becomes the
                // identity and any further ones are passed as supporting certificates; an empty
                // import throws InvalidOperationException.
                supportingCertificates.Import(System.Convert.FromBase64String(element.Certificate.EncodedValue));
                if (supportingCertificates.Count == 0)
                {
                    throw new InvalidOperationException("UnableToLoadCertificateIdentity");
                }
                System.Security.Cryptography.X509Certificates.X509Certificate2 primaryCertificate = supportingCertificates[0];
                supportingCertificates.RemoveAt(0);
                return EndpointIdentity.CreateX509CertificateIdentity(primaryCertificate, supportingCertificates);
            }
            return null;
        }
    }
}
