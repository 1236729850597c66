/*
 * Message contract for an unsubscribe request that sends the subscription Identifier as a SOAP
 * header in the eventing namespace, with a parameterless constructor for the serializer.
 */
namespace MinoTia.WSEventing
{
    using System.ServiceModel;
    using MinoTia.WSEventing.Common;


    [MessageContract]
    public class UnsubscribeRequest
    {
        private Identifier _identifier;
        [MessageHeader(Name = "Identifier", Namespace = ProtocolHelper.Namespaces.WSE.NamespaceUri)]
        public Identifier Identifier
        {
            get { return _identifier; }
            set { _identifier = value; }
        }

        public UnsubscribeRequest() { }
        public UnsubscribeRequest(Identifier id)
        {
            this.Identifier = id;
        }
    }
}
