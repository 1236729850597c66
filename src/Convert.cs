/*
 * Static helpers that move data between objects and XmlElement through XmlSerializer, and map a
 * subscription-end code URI to the SubscriptionEndCode enum. Util prints any serializable object
 * as indented XML to the console. Both classes have private constructors, so they cannot be
 * instantiated.
 */
namespace MinoTia.WSEventing
{
    using System;
    using System.ServiceModel.Channels;
    using System.Xml;
    using System.Xml.Serialization;
    using System.IO;
    using MinoTia.WSEventing.Common;

    /// <summary>
    /// Conversion helpers between objects and XML.
    /// </summary>
    public sealed class Convert
    {

        private Convert()
        {
        }

        /// <summary>
        /// An XmlElement is deserialized into T unless T is object; anything else, including an
        /// element when T is object, is only cast, which throws InvalidCastException when the
        /// runtime type does not fit.
        /// </summary>
        public static T XmlToObject<T>(object resource)
        {
            if (resource is XmlElement && typeof(T)!=typeof(Object))
            {
                XmlElement el = resource as XmlElement;
                XmlSerializer serializer = new XmlSerializer(typeof(T));

                using (MemoryStream memory = new MemoryStream())
                {
                    XmlTextWriter responseWriter = new XmlTextWriter(memory, System.Text.Encoding.UTF8);
                    el.WriteTo(responseWriter);

                    // The flush pushes the writer's buffered output into the stream, and rewinding
                    // lets the serializer read it from the start.
                    responseWriter.Flush();
                    memory.Position = 0;

                    return (T)serializer.Deserialize(memory);
                }
            }
            else
            {
                return (T)resource;
            }
        }

        public static XmlElement ObjectToXml(object resource)
        {
            if (resource != null)
            {

                if (resource is XmlElement)
                {
                    return resource as XmlElement;
                }
                if (resource is XmlNode)
                {
                    return resource as XmlElement;
                }

                // Other objects are serialized by their runtime type into memory and loaded into a
                // new document, whose root element is returned.
                XmlDocument doc = new XmlDocument();

                using (MemoryStream stm = new MemoryStream())
                {

                    XmlWriter writer = XmlWriter.Create(stm);
                    XmlSerializer serializer = new XmlSerializer(resource.GetType());
                    serializer.Serialize(writer, resource);

                    stm.Position = 0;
                    doc.Load(stm);
                }
                return doc.DocumentElement;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns an XmlElement with the request parameters
        /// </summary>
        public static XmlElement ObjectToXmlAnyElement(object resource)
        {
            if (resource != null)
            {
                if (resource is XmlElement)
                {
                    return resource as XmlElement;
                }

                if (resource is XmlNode)
                {
                    return resource as XmlElement;
                }

                XmlDocument doc = new XmlDocument();

                using (MemoryStream stm = new MemoryStream())
                {

                    XmlWriter writer = XmlWriter.Create(stm);
                    // Wraps the serialized object in a "root" element, so the returned element is
                    // root with the object's own element as its only child, for example
                    // <root><Foo/></root>.
                    writer.WriteStartElement("root");

                    XmlSerializer serializer = new XmlSerializer(resource.GetType());
                    serializer.Serialize(writer, resource);

                    writer.WriteEndElement();
                    // The flush is needed before rewinding so the root end tag is in the stream
                    // when the document loads.
                    writer.Flush();
                    stm.Position = 0;
                    doc.Load(stm);
                }
                return doc.DocumentElement;

            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Compares AbsoluteUri by exact, case-sensitive string match against the three known
        /// codes. Any other URI raises a FaultException, and a null argument throws
        /// NullReferenceException.
        /// </summary>
        public static SubscriptionEndCode ToSubscriptionEndCode(Uri uricode)
        {
            if (uricode.AbsoluteUri == ProtocolHelper.Namespaces.WSE.DeliveryFailure)
            {
                return SubscriptionEndCode.DeliveryFailure;
            }
            if (uricode.AbsoluteUri == "http://schemas.xmlsoap.org/ws/2004/08/eventing/SourceCanceling")
            {
                return SubscriptionEndCode.SourceCanceling;
            }
            if (uricode.AbsoluteUri == "http://schemas.xmlsoap.org/ws/2004/08/eventing/SourceShuttingDown")
            {
                return SubscriptionEndCode.SourceShuttingDown;
            }

            throw new System.ServiceModel.FaultException("Not recognize code");
        }

    }

    /// <summary>
    /// Debug helper that prints objects as XML.
    /// </summary>
    public sealed class Util
    {
        private Util()
        {
        }

        /// <summary>
        /// Writes a blank line before and after the XML; for null only the two blank lines appear.
        /// </summary>
        public static void ShowMe(object resource)
        {
            System.Console.WriteLine();
            if (resource != null)
            {
                XmlTextWriter xw = new XmlTextWriter(System.Console.Out);
                xw.Formatting = System.Xml.Formatting.Indented;
                System.Xml.Serialization.XmlSerializer serializer =
                    new System.Xml.Serialization.XmlSerializer(resource.GetType());
                serializer.Serialize(xw, resource);
            }
            System.Console.WriteLine();
        }

    }
}
