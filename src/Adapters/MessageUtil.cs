/*
 * Static helpers that move eventing messages between SQL Server and WCF Message objects. Reads
 * take two routes: GetAllMessagesToShow goes through the WSEventingDAL typed-dataset path, while
 * both GetMessageToSend overloads first resolve a connection string from Connections.xml with
 * GetConnectionString and then call the wsev.GET_MESSAGE_TO_SEND stored procedure directly. Writes
 * (CreateMessage, the two update methods, DeleteMessage and PurgeAllMessages) build a one-row
 * typed dataset, put that row in a chosen row state and pass it to WSEventingDAL.UpdateData.
 * Stored XML text becomes a Message again through getMessageFromString. Exceptions inside the try
 * blocks are logged through TraceUtil and reported as null, -1 or a no-op rather than rethrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using MinoTia.WSEventing.DAL;
using MinoTia.WSEventing.DTO;
using MinoTia.WSEventing.Common;

using System.ServiceModel.Channels;
using Minotia.Configuration;
using Message = MinoTia.WSEventing.DTO.Message;

namespace MinoTia.WSEventing.Adapters
{
    public static class MessageUtil
    {
        /// <summary>
        /// File name joined onto the data path; it must hold MyConnections/MyConnection elements
        /// with ConnectionID and ConnectionString children.
        /// </summary>
        const string conXmlPath = "Connections.xml";
        /// <summary>
        /// Default data folder, used when reading the DatasetPath setting throws.
        /// </summary>
        const string dBRepository = "DBRepository";
        /// <summary>
        /// App-settings key whose value is the ConnectionID looked up in Connections.xml.
        /// </summary>
        const string eventingConnectionID = "EventingConnectionID";
        /// <summary>
        /// App-settings key for the folder, relative to the configuration file's directory, that
        /// holds Connections.xml.
        /// </summary>
        const string dataSetPath = "DatasetPath";
 
        /// <summary>
        /// Returns all messages for a specific delivery address
        /// </summary>
        /// <param name="deliveryTo"></param>
        /// <returns>List of messages for the specific deliveryTo address</returns>
        public static List<PersistedMessage> GetAllMessagesToShow(string deliveryTo)
        {
            List<PersistedMessage> messages = new List<PersistedMessage>();
            Message dset = new Message();
            GetDelivery getDeliveryTo = new GetDelivery();
            // The delivery address reaches GetData as the DELIVERY_TO column of a single
            // PARAMETERS row.
            GetDelivery.PARAMETERSRow row = getDeliveryTo.PARAMETERS.NewPARAMETERSRow();
            row.DELIVERY_TO = deliveryTo;
            getDeliveryTo.PARAMETERS.AddPARAMETERSRow(row);

            try
            {
                // If this call throws, dset keeps the empty Message created above, so control
                // reaches the zero-row check and the method returns null.
                dset = WSEventingDAL.Instance().GetData<Message, GetDelivery>(getDeliveryTo);
            }
            catch (Exception ex)
            {
                TraceUtil.LogException(ex, "GetAllMessagesToShow");
            }

            // Callers get null, not an empty list, both when nothing matches and when the fetch
            // failed.
            if (dset.MESSAGES.Rows.Count == 0)
                return null;

            PersistedMessage message;
            // Each MESSAGES row maps field by field to a PersistedMessage, in the order GetData
            // returned the rows.
            foreach (Message.MESSAGESRow r in dset.MESSAGES.Rows)
            {
                message = new PersistedMessage();

                message.CreateTime = r.CREATED_TIME;
                message.DeliveryTo = r.DELIVERY_TO;
                message.LastSendTime = r.LAST_SEND_TIME;
                message.MessageId = r.PK_MESSAGE;
                message.Message = r.MESSAGE;

                messages.Add(message);
            }

            return messages;
        }

        #region Provider:Persistence

        /// <summary>
        /// Get the connection string specified by the connection id.
        /// </summary>
        /// <param name="currentFolder">The host directory</param>
        /// <param name="connectionID">The connection id</param>
        /// <param name="dataPath">The data path where the connections xml entry will live</param>
        /// <returns>The connection string specified by the connection id</returns>
        public static string GetConnectionString(string currentFolder, string connectionID, string dataPath)
        {
            try
            {
                // Example: currentFolder "svc" and dataPath "DBRepository" give
                // svc\DBRepository\Connections.xml; if dataPath is rooted, Path.Combine drops
                // currentFolder.
                string filePath = Path.Combine(currentFolder, Path.Combine(dataPath, conXmlPath));

                XPathDocument xpDoc = new XPathDocument(filePath);
                XPathNavigator nav = xpDoc.CreateNavigator();
                // The id is inserted without quotes, so id "2" gives MyConnection[ConnectionID=2];
                // string() yields an empty string, not null, when no element matches.
                string xmlExpression = "string(/MyConnections/MyConnection[ConnectionID=" + connectionID + "]/ConnectionString)";

                // A string() expression always evaluates to a string, so the cast holds for any
                // match or miss.
                return (string)nav.Evaluate(xmlExpression);
            }
            catch (Exception ex)
            {
                // A missing file, bad XML or an invalid expression all end up as null, logged.
                TraceUtil.LogException(ex, "GetConnectionString");
                return null;
            }
        }

        /// <summary>
        /// Gets the message to send for a specific delivery address
        /// </summary>
        /// <param name="deliveryTo"></param>
        /// <returns>The message to send</returns>
        public static MessageStorage GetMessageToSend(string deliveryTo, System.Configuration.Configuration config)
        {
            // Stays null unless the procedure returns a row, so null is what callers see both for
            // no match and for a logged failure before a row is read.
            MessageStorage messageStorage = null;
            try
            {
                //looks like the configuration argument is required as in services living as Windows Services, we will
                // not have the configuration instance supplied

                string id;
                // Settings[key] returns null for an absent key, so .Value throws and the catch
                // falls back to ConfigurationManager; a null config ends up in the same catch.
                try { id = config.AppSettings.Settings[eventingConnectionID].Value; }
                catch { id = ConfigurationManager.AppSettings[eventingConnectionID]; }

                string path;
                // Same pattern: if the DatasetPath entry is missing, .Value throws and the
                // DBRepository folder is used.
                try { path = config.AppSettings.Settings[dataSetPath].Value; }
                catch { path = dBRepository; }

                // Connections.xml is looked up relative to the supplied configuration file's
                // folder; with a null config this line throws into the outer catch.
                string currentFolder = Path.GetDirectoryName(config.FilePath);

                // A null or empty connection string is not rejected here; it surfaces as an
                // exception from Open, which the outer catch logs.
                string connectionString = GetConnectionString(currentFolder, id, path);
  

                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Only @DELIVERY_TO is passed here; the other overload also sends delivery
                        // mode and subscription topic.
                        cmd.CommandText = "wsev.GET_MESSAGE_TO_SEND";
                        cmd.Parameters.Add("@DELIVERY_TO", System.Data.SqlDbType.NVarChar);
                        cmd.Parameters["@DELIVERY_TO"].Value = deliveryTo;

                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            // Only the first row is used (break). Ordinals follow the result-set
                            // layout: 0 id, 1 delivery address, 5 message XML, 6 created, 7 last
                            // send time.
                            while (dr.Read())
                            {
                                // The raw XML is kept next to the parsed Message, so CreateMessage
                                // can store the text again without serialising.
                                string messageText = dr.GetString(5);
                                messageStorage = new MessageStorage();
                                messageStorage.MessageId = dr.GetInt32(0);
                                messageStorage.DeliveryTo = dr.GetString(1);
                                messageStorage.LastSendTime = dr.GetDateTime(7);
                                messageStorage.CreateTime = dr.GetDateTime(6);
                                // On a parse failure getMessageFromString logs and returns null,
                                // so Message can be null while MessageText is set.
                                messageStorage.Message = getMessageFromString(messageText);
                                messageStorage.MessageText = messageText;
                                break;
                            }
                        }
                    }
                }
            }
            catch (SqlException sqlex)
            {
                TraceUtil.LogException(sqlex, "GetMessageToSend");
            }
            catch (Exception ex)
            {
                TraceUtil.LogException(ex, "GetMessageToSend");
            }
            return messageStorage;
        }
        /// <summary>
        /// Gets the message to send for a specific delivery address
        /// </summary>
        /// <param name="deliveryTo"></param>
        /// <returns>The message to send</returns>
        public static MessageStorage GetMessageToSend(string deliveryTo, string deliveryMode, string subscriptionTopic)
        {
            MessageStorage messageStorage = null;
            try
            {
                // Every setting here comes from ConfigurationManager and the current service
                // configuration, not from a passed-in Configuration.
                string id = ConfigurationManager.AppSettings[eventingConnectionID];
                string path;
                try
                {
                    // The DBRepository default applies only when this lookup throws.
                    path = ConfigurationManager.AppSettings[dataSetPath];
                }
                catch
                {
                    path = dBRepository;
                }
                // Connections.xml is resolved relative to the folder of the current service
                // configuration file.
                string currentFolder = Path.GetDirectoryName(ConfigurationManager.GetCurrentServiceConfiguration().FilePath);

                string connectionString = GetConnectionString(currentFolder, id, path);

                using (SqlConnection cn = new SqlConnection(connectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "wsev.GET_MESSAGE_TO_SEND";
                        cmd.Parameters.Add("@DELIVERY_TO", System.Data.SqlDbType.NVarChar);
                        // This overload sends delivery mode and subscription topic as extra
                        // procedure arguments next to the address.
                        cmd.Parameters.Add("@DELIVERY_MODE", System.Data.SqlDbType.NVarChar);
                        cmd.Parameters.Add("@SUBSCRIPTION_TOPIC", System.Data.SqlDbType.NVarChar);
                        cmd.Parameters["@DELIVERY_TO"].Value = deliveryTo;
                        cmd.Parameters["@DELIVERY_MODE"].Value = deliveryMode;
                        cmd.Parameters["@SUBSCRIPTION_TOPIC"].Value = subscriptionTopic;

                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                string messageText = dr.GetString(5);
                                messageStorage = new MessageStorage();
                                messageStorage.MessageId = dr.GetInt32(0);
                                messageStorage.DeliveryTo = dr.GetString(1);
                                messageStorage.LastSendTime = dr.GetDateTime(7);
                                messageStorage.CreateTime = dr.GetDateTime(6);
                                messageStorage.Message = getMessageFromString(messageText);
                                // Column 4 may hold NULL; IsDBNull turns that into a null topic
                                // instead of letting GetString throw.
                                messageStorage.SubscriptionTopic = dr.IsDBNull(4) ? null : dr.GetString(4);
                                messageStorage.MessageText = messageText;
                                break;
                            }
                        }
                    }
                }
            }
            catch (SqlException sqlex)
            {
                TraceUtil.LogException(sqlex, "GetMessageToSend");
            }
            catch (Exception ex)
            {
                TraceUtil.LogException(ex, "GetMessageToSend");
            }
            return messageStorage;
        }
        
        /// <summary>
        /// Inserts one message row built from messageStorage plus the subscription's delivery mode
        /// and topic. It returns the row's key, or -1 on failure; the configuration string picks
        /// the DAL instance.
        /// </summary>
        internal static int CreateMessage(MessageStorage messageStorage, Subscription subscription, string configuration)
        {
            //We can't write to database in transaction
            //...It fails on SetTransactionStatus
            Message dset = new Message();

            Message.MESSAGESRow row = dset.MESSAGES.NewMESSAGESRow();
            row.LAST_SEND_TIME = messageStorage.LastSendTime;
            row.CREATED_TIME = messageStorage.CreateTime;
            row.DELIVERY_TO = messageStorage.DeliveryTo;
            row.DELIVERY_MODE = subscription.Delivery.DeliveryMode;
            row.SUBSCRIPTION_TOPIC = subscription.SubscriptionTopic;

            // -1 is a placeholder key for the Added row. The method returns whatever PK_MESSAGE
            // holds after UpdateData, so a real key appears only if the update writes one back
            // into the row.
            row.PK_MESSAGE = -1;
            // Stored text is preferred; the Message object is only serialised when there is no
            // text, from a copy, as buffering consumes the original.
            if (!String.IsNullOrEmpty(messageStorage.MessageText))
            {
                row.MESSAGE = messageStorage.MessageText;
            }
            else
            {
                // 16777215 (2^24 - 1) is the maximum buffer size in bytes passed to
                // CreateBufferedCopy; a larger message makes it throw.
                using (MessageBuffer mb = messageStorage.Message.CreateBufferedCopy(16777215))
                {
                    row.MESSAGE = mb.CreateMessage().ToString();
                }  
            }
            dset.MESSAGES.AddMESSAGESRow(row);

            try
            {
                // UpdateData receives the row in the Added state.
                WSEventingDAL.Instance(configuration).UpdateData<Message>(dset);

                return row.PK_MESSAGE;
            }
            catch (Exception ex)
            {
                TraceUtil.LogException(ex, "CreateMessage");
                // -1 also serves as the failure signal, the same value as the placeholder key.
                return -1;
            }
        }

        /// <summary>
        /// Changes last message send time.
        /// </summary>
        /// <param name="messageStorage">MessageStorage</param>
        public static void UpdateMessageSendTime(MessageStorage messageStorage, string configuration)
        {
            //We can't write to database in transaction
            //...It fails on SetTransactionStatus
            Message dset = new Message();

            //Fill only needed fields
            Message.MESSAGESRow row = dset.MESSAGES.NewMESSAGESRow();
            row.PK_MESSAGE = messageStorage.MessageId;
            dset.MESSAGES.AddMESSAGESRow(row);
            // AcceptChanges turns the Added row into Unchanged, so the LAST_SEND_TIME assignment
            // below marks it Modified; UpdateData then gets an update keyed by PK_MESSAGE instead
            // of an insert. If the two lines were swapped, the row would be Unchanged and there
            // would be nothing to write.
            row.AcceptChanges();
            row.LAST_SEND_TIME = messageStorage.LastSendTime;

            try
            {
                WSEventingDAL.Instance(configuration).UpdateData<Message>(dset);
            }
            catch (Exception ex)
            {
                TraceUtil.LogException(ex, "UpdateMessageSendTime");
            }
        }

        /// <summary>
        /// Works like UpdateMessageSendTime; PRIORITY is also set after AcceptChanges, so both
        /// columns count as changed in the Modified row.
        /// </summary>
        public static void UpdateMessageSendTimeAndPriority(MessageStorage messageStorage, string configuration)
        {
            //We can't write to database in transaction
            //...It fails on SetTransactionStatus
            Message dset = new Message();

            //Fill only needed fields
            Message.MESSAGESRow row = dset.MESSAGES.NewMESSAGESRow();
            row.PK_MESSAGE = messageStorage.MessageId;
            dset.MESSAGES.AddMESSAGESRow(row);
            row.AcceptChanges();
            row.LAST_SEND_TIME = messageStorage.LastSendTime;
            row.PRIORITY = messageStorage.Priority;

            try
            {
                WSEventingDAL.Instance(configuration).UpdateData<Message>(dset);
            }
            catch (Exception ex)
            {
                TraceUtil.LogException(ex, "UpdateMessageSendTime");
            }
        }

        public static void DeleteMessage(int messageId, string configuration)
        {
            //We can't write to database in transaction
            //...It fails on SetTransactionStatus
            Message dset = new Message();

            //Fill only needed fields
            Message.MESSAGESRow row = dset.MESSAGES.NewMESSAGESRow();
            row.PK_MESSAGE = messageId;
            dset.MESSAGES.AddMESSAGESRow(row);
            // AcceptChanges first makes the row Unchanged, and Delete then marks it Deleted.
            // Calling Delete on an Added row would remove it from the table instead, leaving
            // UpdateData nothing to send.
            dset.AcceptChanges();
            row.Delete();

            try
            {
                WSEventingDAL.Instance(configuration).UpdateData<Message>(dset);
            }
            catch (Exception ex)
            {
                TraceUtil.LogException(ex, "DeleteMessage");
            }
        }

        /// <summary>
        /// Uses the MessageGetDeliveryTo dataset and the default DAL instance. The row handed over
        /// for deletion carries the delivery address, with -1 as a placeholder key.
        /// </summary>
        public static void PurgeAllMessages(string deliveryTo)
        {
            //We can't write to database in transaction
            //...It fails on SetTransactionStatus
            MessageGetDeliveryTo dset = new MessageGetDeliveryTo();

            //Fill only needed fields
            Message.MESSAGESRow row = dset.MESSAGES.NewMESSAGESRow();
            row.PK_MESSAGE = -1;
            row.DELIVERY_TO = deliveryTo;

            dset.MESSAGES.AddMESSAGESRow(row);
            // Same AcceptChanges-then-Delete order as DeleteMessage, so the row reaches UpdateData
            // in the Deleted state.
            dset.AcceptChanges();
            row.Delete();

            try
            {
                WSEventingDAL.Instance().UpdateData<MessageGetDeliveryTo>(dset);
            }
            catch (Exception ex)
            {
                TraceUtil.LogException(ex, "PurgeAllMessages");
            }
        }

        /// <summary>
        /// Parses stored XML into a SOAP 1.2 / WS-Addressing 1.0 message; invalid XML is logged and
        /// yields null.
        /// </summary>
        public static System.ServiceModel.Channels.Message getMessageFromString(string message)
        {
            System.ServiceModel.Channels.Message msg = null;
            XmlDocument xml = new System.Xml.XmlDocument();
            try
            {
                // LoadXml parses the whole text first, so malformed XML fails here, before any
                // Message exists.
                xml.LoadXml(message);
                using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                {
                    xml.Save(memoryStream);
                    // Rewinds after Save; otherwise the reader would start at the end of the
                    // stream and find no content.
                    memoryStream.Position = 0;
                    XmlReader reader = XmlReader.Create(memoryStream);
                    // Int32.MaxValue is passed as the header size limit, so header size is not
                    // capped here.
                    msg = System.ServiceModel.Channels.Message.CreateMessage(reader, Int32.MaxValue, System.ServiceModel.Channels.MessageVersion.Soap12WSAddressing10);
                    memoryStream.Flush();

                    // Buffering reads the message fully out of the reader, so the returned copy
                    // does not depend on the memory stream disposed when this using block ends.
                    using (MessageBuffer mb = msg.CreateBufferedCopy(16777215))
                    {
                        return mb.CreateMessage();
                    } 
                }
            }
            catch (Exception ex)
            {
                TraceUtil.LogException(ex, "getMessageFromString");
            }

            // Reached only after an exception: msg is null if the failure came before
            // CreateMessage, otherwise it is the message created up to that point.
            return msg;
        }
        #endregion
    }
}
