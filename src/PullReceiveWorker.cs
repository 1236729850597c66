/*
 * Forwards queued messages from a remote pull service to a local endpoint. A dedicated thread
 * repeatedly fetches a batch for one receiver and topic, sends each message one-way to the local
 * delivery endpoint and then confirms it. Open must be called first: it creates the pull proxy and
 * starts the thread. Close only sets a flag, so the loop ends after its current step or sleep and
 * then closes the proxy. Wait times come from settings, with defaults when a setting is missing or
 * unreadable.
 */
using System;
using System.Threading;
using System.Data.SqlClient;
using System.Xml;
using System.ServiceModel.Channels;
using System.IO;
using System.Xml.Serialization;
using System.ServiceModel;
using MinoTia.WSEventing;

namespace MinoTia.WSEventing
{
    public class PullReceiveWorker
    {

        private string _receiverIdentifier;
        private string _subscriptionTopic;

        private string _localDeliveryEndpointName;
        private string _remotePullEndpointName;

        /// <summary>
        /// Defaults are a 1 s pause after a non-empty batch, 25 s after an empty poll and 90 s
        /// after a failed poll.
        /// </summary>
        private TimeSpan _checkIntervalBetweenMessages = TimeSpan.FromSeconds(1);
        private TimeSpan _checkInterval = TimeSpan.FromSeconds(25);
        private TimeSpan _checkIntervalAfterError = TimeSpan.FromSeconds(90);

        private WSEventingPullClient proxy;

        /// <summary>
        /// Set by Close on the caller's thread and read by the polling thread between steps.
        /// </summary>
        private bool _closing;

        public PullReceiveWorker(string receiverIdentifier, string subscriptionTopic, string localDeliveryEndpointName, string remotePullEndpointName)
        {
            _receiverIdentifier = receiverIdentifier;
            _subscriptionTopic = subscriptionTopic;

            _localDeliveryEndpointName = localDeliveryEndpointName;
            _remotePullEndpointName = remotePullEndpointName;

            // Each setting is read in its own try, so a malformed value keeps that one default
            // without affecting the others; for example "10" gives 10 s and "00:00:10" gives the
            // same.
            try
            {
                _checkInterval = ConfigUtil.GetTimespan("PullReceive.SecondsCheckInterval", _checkInterval);
            }
            catch
            { }

            try
            {
                _checkIntervalAfterError = ConfigUtil.GetTimespan("PullReceive.SecondsCheckInterval.AfterError", _checkIntervalAfterError);
            }
            catch
            { }

            try
            {
                _checkIntervalBetweenMessages = ConfigUtil.GetTimespan("PullReceive.SecondsCheckInterval.BetweenMessages", _checkIntervalBetweenMessages);
            }
            catch
            { }
        }

        public void Open()
        {
            try
            {
                // An empty endpoint name uses the proxy's parameterless constructor; otherwise the
                // named client endpoint configuration is used.
                if (string.IsNullOrEmpty(_remotePullEndpointName))
                {
                    proxy = new WSEventingPullClient();
                }
                else
                {
                    proxy = new WSEventingPullClient(_remotePullEndpointName);
                }

                // New threads are foreground by default, so this loop keeps the process alive
                // until Close lets it finish.
                Thread checkForMessagesThread = new Thread(CheckForMessages);
                checkForMessagesThread.Start();
            }
            catch (Exception exc)
            {
                // If the proxy cannot be created the error is logged and rethrown, and no thread
                // is started.
                TraceUtil.LogException(exc, "PullReceiveWorker.Open()");
                throw;
            }
        }

        public void Close()
        {
            _closing = true;
        }

        private void CheckForMessages()
        {
            while (!_closing)
            {
                try
                {
                    // The reply is XML text holding a dictionary from message id to message text.
                    string xml = proxy.GetMessages(_receiverIdentifier, _subscriptionTopic);

                    SerializableDictionary<string, string> list = SerializableDictionary<string, string>.FromString(xml);

                    if (list == null || list.Count == 0)
                    {
                        // Skips the sleep once closing, though a Close that arrives mid-sleep
                        // still waits for the full interval.
                        if (!_closing)
                        {
                            Thread.Sleep(_checkInterval);
                        }

                        continue;
                    }

                    foreach (string messageId in list.Keys)
                    {
                        // A failure on one message is logged so the rest of the batch goes on.
                        // ConfirmMessage is not reached when parsing or sending that message throws.
                        try
                        {
                            string message = list[messageId];

                            // The virtual hook may pick an endpoint from the message text; the
                            // result is stored in the field because SendMessage reads it from
                            // there.
                            _localDeliveryEndpointName = GetLocalDeliveryEndpoint(message);

                            System.ServiceModel.Channels.Message submitMessage = getMessageFromString(message);

                            SendMessage(submitMessage);

                            // Confirmation happens only after SendMessage returns.
                            proxy.ConfirmMessage(_receiverIdentifier, messageId);
                        }
                        catch (Exception exc)
                        {
                            TraceUtil.LogException(exc, "PullReceiveWorker.CheckForMessages() message " + messageId);
                        }
                    }


                    if (!_closing)
                    {
                        Thread.Sleep(_checkIntervalBetweenMessages);
                    }
                }
                catch (Exception exc)
                {
                    // A failed poll or an unreadable batch is logged, and the longer after-error
                    // interval is waited before retrying.
                    TraceUtil.LogException(exc, "PullReceiveWorker.CheckForMessages()");

                    if (!_closing)
                    {
                        Thread.Sleep(_checkIntervalAfterError);
                    }
                }
            }

            // The proxy is closed on the polling thread once the loop ends.
            proxy.Close();
        }

        /// <summary>
        /// Returns the current field value, so by default every message goes to the endpoint given
        /// to the constructor.
        /// </summary>
        protected virtual string GetLocalDeliveryEndpoint(String messageText)
        {
            return _localDeliveryEndpointName;
        }

        private void SendMessage(System.ServiceModel.Channels.Message message)
        {
            try
            {
                // One sender per message, disposed afterwards. Errors are logged here and passed
                // on to the caller, so an unsent message is not confirmed.
                using (WSEventingSender sender = new WSEventingSender(_localDeliveryEndpointName))
                {
                    ChannelFactory<IOneWay> factory = sender.ChannelFactory;
                    IRequestChannel channel = factory.CreateChannel();

                    // CreateBufferedCopy consumes the original message, so a message created from
                    // the buffer is what gets sent.
                    using (System.ServiceModel.Channels.MessageBuffer buffer = message.CreateBufferedCopy(int.MaxValue))
                    {
                        System.ServiceModel.Channels.Message bufferedMessage = buffer.CreateMessage();

                        try
                        {
                            channel.Open();
                            ((IOneWay)channel).OneWay(bufferedMessage);
                        }
                        catch (Exception exc)
                        {
                            TraceUtil.LogException(exc, "Exception(2) in SendMessage");
                            throw;
                        }
                        finally
                        {
                            // Close errors are ignored so they neither hide a send exception nor
                            // turn a completed send into a failure.
                            try
                            {
                                channel.Close();
                            }
                            catch
                            { }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                TraceUtil.LogException(exc, "Exception(1) in SendMessage");
                throw;
            }
        }

        /// <summary>
        /// Parses the text with no XmlResolver, so external references are not fetched, then reads
        /// it back as a SOAP 1.2 and WS-Addressing 1.0 message. It returns a buffered copy;
        /// malformed XML or an oversized message throws, and the caller's per-message handler logs
        /// the error and leaves that message unconfirmed.
        /// </summary>
        private static Message getMessageFromString(string message)
        {
            Message msg = null;

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(message);

            using (MemoryStream ms = new MemoryStream())
            {
                doc.Save(ms);
                ms.Position = 0;

                XmlReader reader = XmlReader.Create(ms);
                msg = Message.CreateMessage(reader, int.MaxValue, MessageVersion.Soap12WSAddressing10);

                ms.Flush();

                using (MessageBuffer buffer = msg.CreateBufferedCopy(0x00ffffff) /* buffer.MaxSize, 2^24-1 (16,777,215) */)
                {
                    return buffer.CreateMessage();
                }
            }
        }
    }
}
