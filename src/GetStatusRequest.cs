/*
 * Defines the WCF message contracts for the WS-Eventing GetStatus exchange. GetStatusRequest
 * carries the subscription identifier as a SOAP header. GetStatusResponse uses GetStatusResult's
 * own XML reading and writing of a GetStatusResponse element that holds one Expires. In both
 * classes the Body property returns the object itself, and its setter copies fields in, so header
 * and body live in one instance.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.ServiceModel;
using MinoTia.WSEventing.Common;

namespace MinoTia.WSEventing
{
    [MessageContract]
    public class GetStatusRequest : GetStatus
    {
        private Identifier _identifier;
        [MessageHeader(Name = "Identifier", Namespace = "http://schemas.xmlsoap.org/ws/2004/08/eventing")]
        public Identifier Identifier
        {
            get { return _identifier; }
            set { _identifier = value; }
        }

        [MessageBodyMember(Name = "GetStatus", Namespace = "http://schemas.xmlsoap.org/ws/2004/08/eventing", Order = 0)]
        public GetStatus Body
        {
            // The getter returns this object, so the body serializes the inherited GetStatus part;
            // the setter copies values in through Copy instead of replacing a reference.
            get { return this; }
            set { this.Copy(value); }
        }

        public GetStatusRequest()
        {
            // The parameterless form always starts with a fresh Identifier, so the header is never
            // null unless a caller sets it so.
            Identifier = new Identifier();
        }

        public GetStatusRequest(Identifier id)
        {
            Identifier = id;
        }

        public GetStatusRequest(Identifier id, GetStatus status)
        {
            Identifier = id;
            Body = status;
        }
    }

    [MessageContract]
    [XmlSchemaProvider(null, IsAny = true)]
    public class GetStatusResult : IXmlSerializable
    {
        private Expires _expires;
        public Expires Expires
        {
            get { return _expires; }
            set { _expires = value; }
        }

        public GetStatusResult()
        {
        }

        public GetStatusResult(GetStatusResult result)
        {
        }

        public GetStatusResult(Expires expires)
        {
            this.Expires = expires;
        }

        public void Copy(GetStatusResult result)
        {
            // A null result leaves Expires unchanged.
            if (result != null)
            {
                Expires = result.Expires;
            }
        }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Expects the GetStatusResponse start tag in the eventing namespace, then one Expires
            // read by its own reader constructor, then the end tag; any other layout makes the
            // reader throw.
            reader.ReadStartElement("GetStatusResponse", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
            Expires = new Expires(reader);

            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            // A missing Expires throws before anything is written, so no half-written
            // GetStatusResponse element is left in the output.
            if (this.Expires == null)
            {
                throw new NullReferenceException("Expires");
            }

            // Written with the wse prefix in the eventing namespace, the same element name and
            // namespace ReadXml expects.
            writer.WriteStartElement("wse", "GetStatusResponse", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
            this.Expires.WriteXml(writer);
            writer.WriteEndElement();
        }
        #endregion
    }

    [MessageContract]
    public class GetStatusResponse : GetStatusResult
    {
        [MessageBodyMember(Name = "GetStatusResponse", Namespace = "http://schemas.xmlsoap.org/ws/2004/08/eventing", Order = 0)]
        public GetStatusResult Body
        {
            get { return this; }
            set { this.Copy(value); }
        }

        public GetStatusResponse()
        {
        }

        public GetStatusResponse(GetStatusResult result)
        {
            // Copies the result's Expires; a null result keeps Expires null, which WriteXml later
            // rejects.
            Body = result;
        }
    }
}
