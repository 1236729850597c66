/*
 * Describes a resource by id, name, key, topic and expiry, creation and update times. It is marked
 * for binary and XmlSerializer serialisation and exposed as a WCF data contract with members in
 * order 0 to 6. The copy constructor produces an instance that shares none of the source's
 * reference-type field values.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace MinoTia.WSEventing.Adapters
{
    [Serializable]
    [XmlSerializerFormat]
    [DataContract(Name = "ResourceDescriptor", Namespace = "http://www.MinoTia.net/schemas/sb/2005/06/servicebus")]
    public class ResourceDescriptor
    {
        private UniqueId _id;
        private string _name, _key, _topic;
        private DateTime _expires;
        private DateTime _created;
        private DateTime _updated;

        [DataMember(Order = 0)]
        public UniqueId Id
        {
            get { return _id; }
            set { _id = value; }
        }
        [DataMember(Order = 1)]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        [DataMember(Order = 2)]
        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }
        [DataMember(Order = 3)]
        public string Topic
        {
            get { return _topic; }
            set { _topic = value; }
        }
        [DataMember(Order = 4)]
        public DateTime Expires
        {
            get { return _expires; }
            set { _expires = value; }
        }
        [DataMember(Order = 5)]
        public DateTime Created
        {
            get { return _created; }
            set { _created = value; }
        }
        [DataMember(Order = 6)]
        public DateTime Updated
        {
            get { return _updated; }
            set { _updated = value; }
        }

        public ResourceDescriptor()
        {
        }

        public ResourceDescriptor(UniqueId id)
        {
            this.Id = id;
        }

        public ResourceDescriptor(UniqueId id, DateTime expires)
        {
            this.Id = id;
            this.Expires = expires;
        }

        /// <summary>
        /// A null rd leaves every field at its default. Null members of rd are skipped and stay
        /// null in the copy, and the DateTime fields are value types, so plain assignment copies
        /// them.
        /// </summary>
        public ResourceDescriptor(ResourceDescriptor rd)
        {
            if (rd != null)
            {
                //Deep copy
                if (rd.Id != null)
                    this.Id = new UniqueId(rd.Id.ToString());

                if (rd.Name != null)
                    this.Name = string.Copy(rd.Name);

                if (rd.Key != null)
                    this.Key = string.Copy(rd.Key);

                if (rd.Topic != null)
                    this.Topic = string.Copy(rd.Topic);

                this.Expires = rd.Expires;
                this.Created = rd.Created;
                this.Updated = rd.Updated;
            }
        }
    }
}
