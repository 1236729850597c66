// Stand-in for the MinoTia.Security.Audit library: the audit message and the parts the project sets.
using System;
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
        C,
        R,
        U,
        D,
        E
    }

    public enum EventIdentificationTypeEventOutcomeIndicator
    {
        Success = 0,
        MinorFailure = 4,
        SeriousFailure = 8,
        MajorFailure = 12
    }

    public enum ParticipantObjectIdentificationTypeParticipantObjectTypeCode
    {
        Person = 1,
        SystemObject = 2,
        Organization = 3,
        Other = 4
    }

    public class CodedValueType
    {
        public string Code { get; set; }

        public string CodeSystemName { get; set; }

        public string DisplayName { get; set; }

        public CodedValueType(string code) : this(code, null, null)
        {
        }

        public CodedValueType(string code, string codeSystemName, string displayName)
        {
            Code = code;
            CodeSystemName = codeSystemName;
            DisplayName = displayName;
        }
    }

    public class TypeValuePairType
    {
        public string Type { get; set; }

        public byte[] Value { get; set; }
    }

    public class EventIdentificationType
    {
        public CodedValueType EventID { get; set; }

        public CodedValueType EventTypeCode { get; set; }

        public EventIdentificationTypeEventActionCode EventActionCode { get; set; }

        public EventIdentificationTypeEventOutcomeIndicator EventOutcomeIndicator { get; set; }

        public DateTime EventDateTime { get; set; }
    }

    public class AuditMessageActiveParticipant
    {
        public string AlternativeUserID { get; set; }

        public string UserID { get; set; }

        public string UserName { get; set; }

        public string RoleIDCode { get; set; }

        public bool UserIsRequestor { get; set; }

        public string NetworkAccessPointID { get; set; }

        public byte NetworkAccessPointTypeCode { get; set; }

        public AuditMessageActiveParticipant(string alternativeUserID, string userID, string userName, string roleIDCode,
            bool userIsRequestor, string networkAccessPointID, byte networkAccessPointTypeCode)
        {
            AlternativeUserID = alternativeUserID;
            UserID = userID;
            UserName = userName;
            RoleIDCode = roleIDCode;
            UserIsRequestor = userIsRequestor;
            NetworkAccessPointID = networkAccessPointID;
            NetworkAccessPointTypeCode = networkAccessPointTypeCode;
        }
    }

    public class AuditSourceIdentificationType
    {
        public string AuditSourceID { get; set; }

        public CodedValueType AuditSourceTypeCode { get; set; }
    }

    public class ParticipantObjectIdentificationType
    {
        public CodedValueType ParticipantObjectIDTypeCode { get; set; }

        public string ParticipantObjectID { get; set; }

        public byte ParticipantObjectTypeCode { get; set; }

        public string ParticipantObjectSensitivity { get; set; }
    }
}
