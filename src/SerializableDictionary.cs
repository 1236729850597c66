/*
 * Gives Dictionary an XML form through IXmlSerializable, with static ToString and FromString
 * helpers that turn it into text and back. The element is named dictionary and holds one item per
 * entry, each with a key and a value that are serialized by their own type's XmlSerializer. For a
 * dictionary mapping the string a to the int 1, the content is
 * <item><key><string>a</string></key><value><int>1</int></value></item>. ReadXml expects exactly
 * this order and these names.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// A dictionary that travels as XML text: item elements holding a key and a value.
    /// </summary>
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        /// <summary>
        /// One serializer per closed type, such as SerializableDictionary&lt;string,int&gt;, built
        /// when that type is first used and shared by ToString and FromString.
        /// </summary>
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(SerializableDictionary<TKey, TValue>));

        /// <summary>
        /// The dictionary as XML text; null for null.
        /// </summary>
        public static string ToString(SerializableDictionary<TKey, TValue> dictionary)
        {
            if (dictionary == null)
                return null;
            // Writing through a StringWriter makes the XML declaration state utf-16.
            using (StringWriter writer = new StringWriter())
            {
                _serializer.Serialize(writer, dictionary);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Reads back the text ToString gave; null for null.
        /// </summary>
        public static SerializableDictionary<TKey, TValue> FromString(string xml)
        {
            if (xml == null)
                return null;
            using (StringReader reader = new StringReader(xml))
            {
                // The serializer creates a new instance and calls ReadXml on it, so entries come
                // only from the text.
                return (SerializableDictionary<TKey, TValue>)_serializer.Deserialize(reader);
            }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Built on each call, one for keys and one for values, which is why each key and value
            // carries its own type element.
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));
            // Must be read before ReadStartElement: afterwards IsEmptyElement would describe the
            // next node, and an empty <dictionary/> has no end tag to read.
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmpty)
                return;
            reader.MoveToContent();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                // Any element other than item, key or value at these points throws XmlException.
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                // A key that repeats in the XML makes Add throw ArgumentException, and a null key
                // throws ArgumentNullException.
                Add(key, value);
                reader.MoveToContent();
            }
            // Consumes </dictionary> so the reader ends after the element, as the calling
            // serializer expects.
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes only the items; the serializer writes the dictionary element around them itself.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));
            // Items appear in the order the dictionary enumerates them, which is not a sorted
            // order.
            foreach (KeyValuePair<TKey, TValue> item in this)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, item.Key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                valueSerializer.Serialize(writer, item.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}
