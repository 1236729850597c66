// Stand-in for the MinoTia.Security.Audit library: the audit message and the parts the project sets.
using System.Collections.Generic;

namespace MinoTia.Security.Audit.Message
{
    public class AuditMessage
    {
        public EventIdentificationType EventIdentification { get; set; }

        public List<AuditMessageActiveParticipant> ActiveParticipant { get; set; }

        public List<AuditSourceIdentificationType> AuditSourceIdentification { get; set; }

        public List<ParticipantObjectIdentificationType> ParticipantObjectIdentification { get; set; }
    }

    public enum EventIdentificationTypeEventActionCode
    {
        E
    }

    public enum EventIdentificationTypeEventOutcomeIndicator
    {
        MinorFailure = 4
    }

    public enum ParticipantObjectIdentificationTypeParticipantObjectTypeCode
    {
        SystemObject = 2
    }

    public class CodedValueType
    {
        public string Code { get; set; }

        public CodedValueType(string code)
        {
            Code = code;
        }
    }

    public class EventIdentificationType
    {
        public CodedValueType EventID { get; set; }

        public CodedValueType EventTypeCode { get; set; }

        public EventIdentificationTypeEventActionCode EventActionCode { get; set; }

        public EventIdentificationTypeEventOutcomeIndicator EventOutcomeIndicator { get; set; }
    }

    public class AuditMessageActiveParticipant
    {
        public string UserID { get; set; }

        public string NetworkAccessPointID { get; set; }

        /// <summary>
        /// Keeps the user and the network access point that the audit record names; the other
        /// arguments the project passes are not kept.
        /// </summary>
        public AuditMessageActiveParticipant(string alternativeUserID, string userID, string userName, string roleIDCode,
            bool userIsRequestor, string networkAccessPointID, byte networkAccessPointTypeCode)
        {
            UserID = userID;
            NetworkAccessPointID = networkAccessPointID;
        }
    }

    public class AuditSourceIdentificationType
    {
    }

    public class ParticipantObjectIdentificationType
    {
        public CodedValueType ParticipantObjectIDTypeCode { get; set; }

        public string ParticipantObjectID { get; set; }

        public byte ParticipantObjectTypeCode { get; set; }

        public string ParticipantObjectSensitivity { get; set; }
    }
}
