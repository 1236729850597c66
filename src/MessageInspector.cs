/*
 * Wires configured publishers into WCF dispatch. At configuration time PublishersBehaviorElement
 * passes an unrecognised child element to Publishers, which reads each publisher element into a
 * Publisher keyed by its mode. CreateBehavior wraps that collection in a PublishersAttribute.
 * Applied as an endpoint or service behaviour, the attribute adds a PublisherMessageInspector to
 * each endpoint dispatcher, and every incoming request then carries the same Publishers object in
 * its message properties under EventingPublishers, where later processing of that request can read
 * it.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Xml;
using System.Xml.Serialization;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.Collections.ObjectModel;
using MinoTia.WSEventing.Adapters;
using MinoTia.WSEventing;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// Hold a collection of Publishers
    /// </summary>
    public class PublisherMessageInspector : IDispatchMessageInspector
    {
        /// <summary>
        /// Set by PublishersAttribute before the inspector is registered; all inspectors created
        /// from one attribute share this instance.
        /// </summary>
        private Publishers _publishers; //the way we pass publishers to behavior element
        public Publishers Publishers { get { return _publishers; } set { _publishers = value; } }

        public object AfterReceiveRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // The easiest way to pass in stuff to the behavior element
            OperationContext.Current.IncomingMessageProperties["EventingPublishers"] = this.Publishers;
            
            // The returned value becomes the correlation state passed to BeforeSendReply, which
            // does nothing with it.
            return request;
        }

        public void BeforeSendReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
        }
    }

    /// <summary>
    /// Hash table used as a holder of loaded publishers
    /// </summary>
    public class Publisher : Dictionary<string, string>, IXmlSerializable
    {
        private bool enable;
        public bool Enable { get { return enable; } set { enable = value; } }

        private string name;
        public string Name { get { return name; } set { name = value; } }

        private string mode;
        public string Mode { get { return mode; } set { mode = value; } }

        private Type type;
        public Type Type { get { return type; } set { type = value; } }

        public Publisher(XmlReader reader)
        {
            ReadXml(reader);
        }

        #region IXmlSerializable

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void ReadXml(XmlReader reader)
        {
            if (reader.IsStartElement("publisher"))
            {
                string s = reader.GetAttribute("enable");
                // An absent enable attribute counts as true. Convert.ToBoolean accepts only true
                // or false (any case, with surrounding spaces allowed), so a value like "yes"
                // throws FormatException.
                enable = System.Convert.ToBoolean(s == null ? "true" : s);

                // A disabled publisher reads no other attributes and adds no entries, but its
                // element is still consumed below, so the caller's loop can move on.
                if (Enable)
                {
                    this.Name = reader.GetAttribute("name");
                    this.Mode = reader.GetAttribute("mode");

                    // mode is required for enabled publishers because Publishers uses it as the
                    // dictionary key.
                    if (Mode == null)
                        throw new Exception(string.Format("Missing attribute mode at element {0}", reader.Name));

                    string typeName = reader.GetAttribute("type");
                    if (!string.IsNullOrEmpty(typeName))
                    {
                        // Type.GetType needs an assembly-qualified name unless the type is in the
                        // calling assembly or mscorlib; an unresolved name returns null, which is
                        // turned into an exception.
                        this.Type = Type.GetType(typeName);
                        if (Type == null)
                            throw new Exception(string.Format("Can't create a type at element {0}", reader.Name));
                    }

                    //set filter attributes provided in the xml configuration
                    if (reader.HasAttributes)
                    {
                        // Every attribute, including enable, name, mode and type, becomes an
                        // entry. For example, configFile="MinoTia.WSEventing.dll.config" becomes
                        // this["configFile"]. XML forbids repeated attributes, so Add cannot hit a
                        // duplicate key.
                        reader.MoveToFirstAttribute();
                        do
                        {
                            Add(reader.Name, reader.Value);
                        } while (reader.MoveToNextAttribute());
                    }
                }
                //skip publisher element
                reader.ReadElementString();
            }
            else
            {
                throw new Exception(string.Format("Failed at element {0}, expected element is {1}", reader.Name, "Filter"));
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion IXmlSerializable
    }

    /// <summary>
    /// Hash table of Publishers
    /// </summary>
    public class Publishers : Dictionary<string, Publisher>, IXmlSerializable
    {
        public Publishers(XmlReader reader)
        {
            ReadXml(reader);
        }

        #region IXmlSerializable

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Reads publisher elements until the enclosing end tag and then consumes that tag; any
            // other element throws.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                if (reader.IsStartElement("publisher"))
                {
                    Publisher p = new Publisher(reader);
                    // Disabled publishers are dropped; two enabled ones with the same mode make
                    // Dictionary.Add throw ArgumentException.
                    if (p.Enable)
                        Add(p.Mode, p);
                }
                else
                {
                    throw new Exception(string.Format("Failed at element {0}, expected elements are {1}", reader.Name, "publisher"));
                }
                // MoveToContent skips whitespace and comments between elements, so the NodeType
                // test sees either the next element or the end tag.
                reader.MoveToContent();
            }
            //read end element
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion IXmlSerializable
    }

    /// <summary>
    /// Provides a mapping from endpoints to behaviors.
    /// This allows WSE message filters, to be configured and added to individual endpoints.
    /// The configuration is something like this
    /// 
    ///  <endpointBehaviors>
    ///  <behavior name="MessageInspectorBehavior">
    ///    <!-- Publishers used by Eventing announcement service -->
    ///    <MyPublishers>
    ///      <publisher mode="BTS2004" configFile="MinoTia.WSEventing.dll.config" path="DBRepository"/>
    ///    </MyPublishers>
    ///  </behavior>
    ///</endpointBehaviors>
    /// 
    /// </summary>
    public class PublishersAttribute : IEndpointBehavior, IServiceBehavior
    {
        public PublishersAttribute() { }

        public PublishersAttribute(Publishers publishers)
        {
            this.Publishers = publishers;
        }

        public Publishers Publishers { get { return _publishers; } set { _publishers = value; } }

        private Publishers _publishers;

        public bool Enable { get { return _enable; } set { _enable = value; } }

        /// <summary>
        /// Defaults to true; when false, ApplyDispatchBehavior adds no inspector.
        /// </summary>
        private bool _enable = true;

        #region IEndpointBehavior Members

        public void AddBindingParameters(ServiceEndpoint serviceEndpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint serviceEndpoint, ClientRuntime behavior)
        {
        }

        public void Validate(ServiceEndpoint serviceEndpoint)
        {
        }

        /// <summary>
        /// Provide a runtime for message inspectors.
        /// Called only by server.
        /// </summary>
        /// <param name="serviceEndpoint"></param>
        /// <param name="endpointDispatcher"></param>
        public void ApplyDispatchBehavior(ServiceEndpoint serviceEndpoint, EndpointDispatcher endpointDispatcher)
        {
            // Each call creates a new inspector, and all of them carry the same Publishers
            // reference.
            if (Enable)
            {
                PublisherMessageInspector ins = new PublisherMessageInspector();
                ins.Publishers = this.Publishers;
                endpointDispatcher.DispatchRuntime.MessageInspectors.Add(ins);
            }
        }

        #endregion IEndpointBehavior Members

        #region IServiceBehavior

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
        {
        }

        public void Validate(ServiceDescription description, ServiceHostBase serviceHostBase)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase serviceHostBase)
        {
            //iterate dispatchers channel endpoints and add filters
            foreach (ChannelDispatcher cdb in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDisp in cdb.Endpoints)
                {
                    // The service-level path reuses the endpoint version for every endpoint
                    // dispatcher of every channel dispatcher, passing null for the endpoint, which
                    // that method does not read.
                    ApplyDispatchBehavior(null, endpointDisp);
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Allows participating in configuration and instantiates EndpointBehavior object.
    /// </summary>
    public class PublishersBehaviorElement : BehaviorExtensionElement
    {
        public PublishersBehaviorElement()
        {
        }

        // This is a convenient way to pass parameters to the behavior
        public Publishers Publishers { get { return _publishers; } set { _publishers = value; } }
        Publishers _publishers;

        protected override Object CreateBehavior()
        {
            // The behaviour gets the Publishers parsed in OnDeserializeUnrecognizedElement, or
            // null if no such child element was present.
            return new PublishersAttribute(this.Publishers);
        }

        public override void CopyFrom(ServiceModelExtensionElement from)
        {
            base.CopyFrom(from);

            // The cast throws InvalidCastException if from is a different element type; the
            // Publishers reference is shared, not copied.
            PublishersBehaviorElement element = (PublishersBehaviorElement)from;
            this.Publishers = element.Publishers;
        }

        public override Type BehaviorType
        {
            get
            {
                // Tells the configuration system which behaviour type this element produces.
                return typeof(PublishersAttribute);
            }
        }

        protected override bool OnDeserializeUnrecognizedElement(string elementName, XmlReader reader)
        {
            // Any unrecognised child element, whatever its name, is parsed as a Publishers
            // collection, and returning true marks it handled so the configuration system raises
            // no error. A second such element replaces the first collection.
            Publishers = new Publishers(reader);
            return true;
        }
    }
}
