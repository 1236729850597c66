/*
 * Represents a WS-Eventing SubscriptionEnd body that serializes itself by hand through
 * IXmlSerializable. WriteXml emits the subscription manager when set, then Code as the enum name,
 * then Reason tagged with the culture name. ReadXml reads the same elements back in that fixed
 * order, parsing Code with Enum.Parse. Constructors that take no culture fill in the current
 * culture.
 */
using System.ServiceModel.Configuration;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.Net.Security;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Globalization;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// With a null method name and IsAny set, the type is treated as xs:any content, which is why
    /// GetSchema can return null.
    /// </summary>
    [XmlSchemaProvider(null, IsAny = true)]
    public class SubscriptionEnd : IXmlSerializable
    {
        #region Fields
        private Common.SubscriptionManager _subscriptionManager;
        private Common.SubscriptionEndCode _code;
        private CultureInfo _cultureInfo;
        private string _reason;

        #endregion
        #region Properties

        public Common.SubscriptionManager SubscriptionManager
        {
            get { return _subscriptionManager; }
            set { _subscriptionManager = value; }
        }

        public Common.SubscriptionEndCode Code
        {
            get { return _code; }
            set { _code = value; }
        }

        public CultureInfo CultureInfo
        {
            get { return _cultureInfo; }
            set { _cultureInfo = value; }
        }

        public string Reason
        {
            get { return _reason; }
            set { _reason = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves every field at its default, including a null CultureInfo, for serializers that
        /// construct the object first and call ReadXml afterwards.
        /// </summary>
        public SubscriptionEnd()
        { }

        public SubscriptionEnd(Common.SubscriptionManager manager)
            : this(manager, Common.SubscriptionEndCode.None, string.Empty, System.Globalization.CultureInfo.CurrentCulture)
        {

        }

        public SubscriptionEnd(Common.SubscriptionManager manager,
            Common.SubscriptionEndCode code,
            string reason)
            : this(manager, code, reason, System.Globalization.CultureInfo.CurrentCulture)
        {
        }

        public SubscriptionEnd(Common.SubscriptionManager manager,
            Common.SubscriptionEndCode code,
            string reason,
            CultureInfo cultureinfo)
        {
            SubscriptionManager = manager;
            Code = code;
            Reason = reason;
            CultureInfo = (cultureinfo == null) ? CultureInfo.CurrentCulture : cultureinfo;
        }

        /// <summary>
        /// The reader must already sit on the SubscriptionEnd element; on return it is past that
        /// element's end tag.
        /// </summary>
        public SubscriptionEnd(XmlReader reader)
        {
            this.ReadXml(reader);
        }

        #endregion

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {

            reader.ReadStartElement("SubscriptionEnd", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
            // The manager is read from the same reader and must leave it on the Code element that
            // the next line consumes.
            this.SubscriptionManager = new Common.SubscriptionManager(reader);
            // Code is parsed by name and case-sensitively, matching the name WriteXml writes; an
            // unknown name throws.
            this.Code = (Common.SubscriptionEndCode)System.Enum.Parse(typeof(Common.SubscriptionEndCode), reader.ReadElementString("Code", "http://schemas.xmlsoap.org/ws/2004/08/eventing"));
            // This runs before ReadStartElement consumes Reason, so the reader must then be on the
            // Reason start tag. A missing xml:lang gives null, which the CultureInfo constructor
            // rejects.
            this.CultureInfo = new CultureInfo(reader.GetAttribute("xml:lang"));
            reader.ReadStartElement("Reason", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
            // ReadString returns the element's text content, so an empty Reason yields an empty
            // string.
            this.Reason = reader.ReadString();
            // Read out the end tag for <Reason>...</Reason>
            reader.ReadEndElement();
            // Read out the end tag for <SubscriptionEnd>...</SubscriptionEnd>
            reader.ReadEndElement();

        }

        public void WriteXml(XmlWriter writer)
        {

            // Subscription End
            writer.WriteStartElement("wse", "SubscriptionEnd", "http://schemas.xmlsoap.org/ws/2004/08/eventing");

            // Subscription Manager
            if (this.SubscriptionManager != null)
            {
                this.SubscriptionManager.WriteXml(writer);
            }

            // Code
            writer.WriteElementString("wse", "Code", "http://schemas.xmlsoap.org/ws/2004/08/eventing", this.Code.ToString());

            // Reason
            if (this.Reason != null)
            {
                writer.WriteStartElement("wse", "Reason", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
                // The parameterless constructor leaves CultureInfo null; the current culture
                // stands in for it, as in the other constructors.
                writer.WriteAttributeString("xml", "lang", "http://www.w3.org/XML/1998/namespace", (CultureInfo ?? CultureInfo.CurrentCulture).Name);
                writer.WriteString(this.Reason);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

		#endregion
	}

}
