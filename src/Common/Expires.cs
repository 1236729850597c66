using System;
using System.ServiceModel;
using System.Xml;

namespace MinoTia.WSEventing.Common
{
    /// <summary>
    /// The Expires element: an xs:dateTime, or an xs:duration counted from the time it is read.
    /// </summary>
    public class Expires
    {
        private DateTime _value;

        /// <summary>
        /// The expiry in local time.
        /// </summary>
        public DateTime Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public Expires(DateTime value)
        {
            Value = value;
        }

        public Expires(XmlReader reader)
        {
            string text = reader.ReadElementString(WSEventing.WSEvents.Expires.Element.Name, WSEventing.WSEvents.Expires.Element.NamespaceURI).Trim();
            Value = text.StartsWith("P") || text.StartsWith("-P")
                ? DateTime.Now + XmlConvert.ToTimeSpan(text)
                : XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Local);
        }

        /// <summary>
        /// An expiry in the past is invalid: throwex raises the WS-Eventing InvalidExpirationTime
        /// sender fault instead of returning false.
        /// </summary>
        public bool IsValidTime(bool throwex)
        {
            if (Value > DateTime.Now)
                return true;
            if (throwex)
                throw new FaultException(new FaultReason("The expiration time requested is invalid."),
                    FaultCode.CreateSenderFaultCode("InvalidExpirationTime", WSEventing.WSEvents.Expires.Element.NamespaceURI));
            return false;
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString(WSEventing.XML_PREFIX, WSEventing.WSEvents.Expires.Element.Name, WSEventing.WSEvents.Expires.Element.NamespaceURI,
                XmlConvert.ToString(Value, XmlDateTimeSerializationMode.Utc));
        }
    }
}
