// Stand-in for the MinoTia.Security.Audit library, which can't be had here: the members that
// AuditUtil and EndpointWorker call. Records are written to System.Diagnostics.Trace.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MinoTia.Security.Audit.Message;

namespace MinoTia.Security.Audit
{
    public enum AuditLevel
    {
        Error
    }

    public enum AuditFacility
    {
        ApplServer
    }

    /// <summary>
    /// Writes audit records to the trace.
    /// </summary>
    public static class AuditLogger
    {
        public static void LogMessage(AuditLevel level, AuditFacility facility, string sourceId, AuditMessage message, Dictionary<string, object> contractList)
        {
            List<string> parts = new List<string>();
            if (message != null && message.EventIdentification != null)
            {
                parts.Add("event=" + message.EventIdentification.EventID.Code + "/" + message.EventIdentification.EventTypeCode.Code
                    + " action=" + message.EventIdentification.EventActionCode + " outcome=" + message.EventIdentification.EventOutcomeIndicator);
            }
            if (message != null && message.ActiveParticipant != null)
            {
                parts.AddRange(message.ActiveParticipant.Select(p => "participant=" + p.UserID + "@" + p.NetworkAccessPointID));
            }
            if (message != null && message.ParticipantObjectIdentification != null)
            {
                parts.AddRange(message.ParticipantObjectIdentification.Select(p => "object=" + p.ParticipantObjectID));
            }
            if (contractList != null)
            {
                parts.AddRange(contractList.Select(c => c.Key + "=" + c.Value));
            }
            Write(level, facility, sourceId, string.Join("\n", parts));
        }

        public static void LogMessage(AuditLevel level, AuditFacility facility, string sourceId, string text, Dictionary<string, object> contractList)
        {
            Write(level, facility, sourceId, text);
        }

        private static void Write(AuditLevel level, AuditFacility facility, string sourceId, string text)
        {
            Trace.WriteLine(string.Format("AUDIT {0} {1} {2}\n{3}", level, facility, sourceId, text));
        }
    }

    /// <summary>
    /// Builds the parts of an audit message.
    /// </summary>
    public static class AuditTrailHelper
    {
        public static EventIdentificationType GetEventIdentification(string eventCode, string eventCodeSystem, string eventDisplayName,
            string typeCode, string typeCodeSystem, string typeDisplayName,
            EventIdentificationTypeEventActionCode actionCode, EventIdentificationTypeEventOutcomeIndicator outcome)
        {
            EventIdentificationType identification = new EventIdentificationType();
            identification.EventID = new CodedValueType(eventCode);
            identification.EventTypeCode = new CodedValueType(typeCode);
            identification.EventActionCode = actionCode;
            identification.EventOutcomeIndicator = outcome;
            return identification;
        }

        public static AuditSourceIdentificationType GetSourceIdentification(string sourceId, string typeCode, string typeCodeSystem, string typeDisplayName)
        {
            return new AuditSourceIdentificationType();
        }
    }

    public static class InstantHelper
    {
        /// <summary>
        /// A dictionary holding the one key and value.
        /// </summary>
        public static object BuildContractDictionary(string key, object value)
        {
            return new Dictionary<string, object> { { key, value } };
        }
    }

    public interface IInfo
    {
        string GetUserId();

        string GetIp();
    }

    /// <summary>
    /// This machine's user and one of its addresses.
    /// </summary>
    public class ServerInfo : IInfo
    {
        public string GetUserId()
        {
            return Environment.UserName;
        }

        public string GetIp()
        {
            IPAddress address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return (address ?? IPAddress.Loopback).ToString();
        }
    }
}
