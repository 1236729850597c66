/*
 * Turns delivery failures into audit records and readable error text. CreateErrorMessage builds
 * the audit envelope, and GetExceptionString, GetFaultExceptionMessage and
 * GetExceptionStringWithEndpoint build the text stored beside it. LogMessage then writes both to
 * the audit log under the WSEV service ID. The methods are static and share no state; only
 * Instance keeps a lazily created object holding the configured audit tag.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using MinoTia.Security.Audit;
using MinoTia.Security.Audit.CodeSystem;
using MinoTia.Security.Audit.Message;

namespace MinoTia.WSEventing
{
    public class AuditUtil
    {
        /// <summary>
        /// Created on the first read of Instance and then kept for the life of the process.
        /// </summary>
        private static AuditUtil instance = null;
        private readonly string tag = "";

        private AuditUtil(string tag)
        {
            this.tag = tag;
        }

        public static AuditUtil Instance
        {
            get
            {
                // Reads the AuditTag setting once, on first access, and falls back to SrvID.WSEV
                // when it is absent.
                if (instance == null)
                {
                    string auditTag = Minotia.Configuration.ConfigurationManager.AppSettings["AuditTag"] ?? SrvID.WSEV;
                    instance = new AuditUtil(auditTag);
                }

                return instance;
            }
        }

        /// <summary>
        /// Joins the messages and stack traces of the whole inner-exception chain, innermost first.
        /// For ex wrapping A, which wraps B, the text is B, then A, then ex, because each inner
        /// entry is inserted at the front.
        /// </summary>
        public static string GetExceptionString(Exception ex)
        {
            StringBuilder message = new StringBuilder(@"");

            // build the message from the inner exception up
            message.AppendFormat("{0}\r\n{1}", ex.Message, ex.StackTrace);

            Exception current = ex.InnerException;
            while (current != null)
            {
                message.Insert(0, string.Format("{0}\r\n{1}\r\n", current.Message, current.StackTrace));
                current = current.InnerException;
            }

            return message.ToString();
        }

        /// <summary>
        /// Writes an audit record under the WSEV service ID. A failure in the audit logger is
        /// traced and swallowed, so auditing never throws into the delivery code.
        /// </summary>
        public static void LogMessage(AuditLevel level, AuditFacility facility, AuditMessage message, Dictionary<string, object> contractList)
        {
            try
            {
                AuditLogger.LogMessage(level, facility, MinoTia.Security.Audit.CodeSystem.SrvID.WSEV, message, contractList);
            }
            catch (Exception ex)
            {
                TraceUtil.LogException(ex);
            }
        }

        /// <summary>
        /// Prefixes the message with an "Endpoint: " line when a non-empty URI is given. A null
        /// message becomes empty, so a null message with a URI yields just the endpoint line.
        /// </summary>
        public static string GetExceptionStringWithEndpoint(string exceptionMessage, Uri endpointUri)
        {
            string endpointInfo = exceptionMessage ?? String.Empty;

            if ((endpointUri != null) && (!string.IsNullOrEmpty(endpointUri.OriginalString)))
                endpointInfo = String.Format("Endpoint: {0}\r\n", endpointUri.OriginalString) + endpointInfo;

            return endpointInfo;
        }

        /// <summary>
        /// Builds the audit message for a failed notification: a fire-subscription event with
        /// action code E and a MinorFailure outcome, and one active participant taken from the
        /// local server's user ID and IP. The source is the WSEV application server process, and
        /// one system-object participant marks an exception. Callers attach the error text
        /// separately, as the contract dictionary.
        /// </summary>
        public static AuditMessage CreateErrorMessage()
        {
            AuditMessage message = new AuditMessage();

            {
                DateTime occurredTime = DateTime.UtcNow;


                #region message.EventIdentification

                message.EventIdentification = AuditTrailHelper.GetEventIdentification(
                    MinoTia.Security.Audit.CodeSystem.WSEV.WSEVActivity_C,
                    MinoTia.Security.Audit.CodeSystem.WSEV.WSEVActivity_CS,
                    MinoTia.Security.Audit.CodeSystem.WSEV.WSEVActivity_CD,
                    MinoTia.Security.Audit.CodeSystem.WSEV.FireSubscription_C,
                    MinoTia.Security.Audit.CodeSystem.WSEV.FireSubscription_CS,
                    MinoTia.Security.Audit.CodeSystem.WSEV.FireSubscription_CD,
                    EventIdentificationTypeEventActionCode.E,
                    EventIdentificationTypeEventOutcomeIndicator.MinorFailure
                );
                #endregion

                #region message.ActiveParticipant

                message.ActiveParticipant = new List<AuditMessageActiveParticipant>();

                IInfo svrInfo;
                string authInfo = null;
                string alterIdInfo = string.Empty;
                svrInfo = new ServerInfo();
                authInfo = svrInfo.GetUserId();
                // Passed as the network access point type code that goes with the IP address read
                // below.
                byte networkAccessPointTypeCode = 2;
                alterIdInfo = svrInfo.GetIp();

                message.ActiveParticipant.Add(new AuditMessageActiveParticipant(null,
                   authInfo,
                   null,
                   null,
                   true,
                   alterIdInfo,
                   networkAccessPointTypeCode));

                #endregion

                #region message.AuditSourceIdentification

                message.AuditSourceIdentification = new List<AuditSourceIdentificationType>();

                AuditSourceIdentificationType auditSourceIdentification = AuditTrailHelper.GetSourceIdentification(
                   MinoTia.Security.Audit.CodeSystem.SrvID.WSEV,
                   MinoTia.Security.Audit.CodeSystem.Common.ApplicationServerProcess_C,
                   MinoTia.Security.Audit.CodeSystem.Common.ApplicationServerProcess_CS,
                   MinoTia.Security.Audit.CodeSystem.Common.ApplicationServerProcess_CD
                   );

                message.AuditSourceIdentification.Add(auditSourceIdentification);

                #endregion

                #region message.ParticipantObjectIdentification

                ParticipantObjectIdentificationType participantObject = new ParticipantObjectIdentificationType();
                participantObject.ParticipantObjectIDTypeCode = new CodedValueType(MinoTia.Security.Audit.CodeSystem.WSEV.Exception);
                participantObject.ParticipantObjectID = MinoTia.Security.Audit.CodeSystem.WSEV.Exception;
                participantObject.ParticipantObjectTypeCode =
                (byte)ParticipantObjectIdentificationTypeParticipantObjectTypeCode.SystemObject;
                participantObject.ParticipantObjectSensitivity = "normal";


                message.ParticipantObjectIdentification = new List<ParticipantObjectIdentificationType>();
                message.ParticipantObjectIdentification.Add(participantObject);
                #endregion

            }
            return message;
        }

        /// <summary>
        /// Returns the ExceptionDetail message of the first SOAP 1.2 fault in the given envelope
        /// text. It returns an empty string when there is no fault, when the fault has no such
        /// detail, or when the text cannot be parsed.
        /// </summary>
        public static string GetFaultExceptionMessage(string faultExceptionXml)
        {
            try
            {
                XPathDocument doc;
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are refused and no resolver is set, so parsing never fetches external
                // entities.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(new StringReader(faultExceptionXml), settings))
                {
                    doc = new XPathDocument(reader);
                }
                XPathNavigator nav = doc.CreateNavigator();
                XmlNamespaceManager ns = new
                XmlNamespaceManager(nav.NameTable);

                string envelopeNamespace = "http://www.w3.org/2003/05/soap-envelope";
                string serviceModelNamespace = "http://schemas.datacontract.org/2004/07/System.ServiceModel";

                ns.AddNamespace("Envelope", envelopeNamespace);
                ns.AddNamespace("ExceptionDetail", serviceModelNamespace);
                // Only SOAP 1.2 envelopes match; a SOAP 1.1 fault yields an empty string.
                XPathExpression expr = nav.Compile("//Envelope:Envelope/Envelope:Body/Envelope:Fault");
                expr.SetContext(ns);

                XPathNodeIterator nodeIterator = nav.Select(expr);

                string faultException = string.Empty;

                if (nodeIterator.Count > 0)
                {
                    while (nodeIterator.MoveNext())
                    {
                        // a fault without an exception detail has no message to give
                        if (nodeIterator.Current.MoveToChild("Detail", envelopeNamespace) &&
                            nodeIterator.Current.MoveToChild("ExceptionDetail", serviceModelNamespace) &&
                            nodeIterator.Current.MoveToChild("Message", serviceModelNamespace))
                            faultException = nodeIterator.Current.Value;
                        // Only the first fault is examined; the break ends the loop whether or not
                        // it carried a message.
                        break;
                    }
                }

                return faultException;
            }
            catch
            {
                // Any parse or XPath error is absorbed, so a malformed fault body never stops the
                // caller's audit record from being written.
                return string.Empty;
            }
        }
    }
}
