/*
 * Holds the delivery modes a service accepts, checks a requested mode against them, and serializes
 * them as a WS-Eventing SupportedDeliveryMode element, which also serves as the detail of the
 * fault thrown for an unsupported mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// IsAny marks the type's schema as any XML content, in line with GetSchema returning null.
    /// </summary>
    [XmlSchemaProvider(null, IsAny = true)]
    public class SupportedDeliveryMode : IXmlSerializable
    {
        private List<String> _modes;

        public List<String> Modes { get { return _modes; } set { _modes = value; } }

        public SupportedDeliveryMode()///預設建構促能，是由於反序列化必須將物件編譯器內建宣告為public
        {
            Modes = new List<string>();
        }

        public SupportedDeliveryMode(List<String> modes)
        {
            Modes = modes;
        }

        /// <summary>
        /// An empty or null list, or a null mode, means no restriction and returns true; otherwise
        /// a mode absent from the list either throws a DeliveryModeRequestedUnavailable sender
        /// fault carrying this object or returns false, e.g. Modes [Push] with Pull and throwex
        /// false gives false.
        /// </summary>
        public bool IsSupported(string mode, bool throwex)
        {
            if (Modes == null || Modes.Count == 0 || mode==null)
                return true;
            if (Modes.Contains(mode))//有支援
                return true;            
            if (throwex)
                throw new FaultException<SupportedDeliveryMode>(this, 
                    new FaultReason("The requested delivery mode is not supported."), 
                    FaultCode.CreateSenderFaultCode("DeliveryModeRequestedUnavailable", 
                        "http://schemas.xmlsoap.org/ws/2004/08/eventing"));
            return false; //會是空字串會來這
        }

        //不需要顯示實做
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            reader.ReadStartElement("SupportedDeliveryMode", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
            // Reads each Mode element that WriteXml writes and stops at the first end element.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                // Read modes are appended to the existing list, which the default constructor
                // starts empty.
                Modes.Add(reader.ReadElementString("Mode"));
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }


        public void WriteXml(XmlWriter writer)
        {
            // The element is in the WS-Eventing namespace with prefix wse; each Mode child is
            // written with no prefix, so its name matches the reader's ReadElementString("Mode").
            writer.WriteStartElement("wse", "SupportedDeliveryMode", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
            //有支援的模式，Item
            if (Modes != null && Modes.Count>0)
            {
                foreach (string md in Modes)
                {
                    writer.WriteElementString("Mode", md);
                }               
            }
            writer.WriteEndElement();                
        }        
    }
}
