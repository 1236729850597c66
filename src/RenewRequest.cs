/*
 * Message contract for a WS-Eventing Renew request: the subscription Identifier goes in a SOAP
 * header and the object itself is the Renew body element.
 */
using MinoTia.WSEventing.Common;
using System.ServiceModel;

namespace MinoTia.WSEventing
{
    [MessageContract]
    public class RenewRequest : Renew
    {
        Identifier _identifier;
        [MessageHeader()]
        public Identifier Identifier
        {
            get { return _identifier; }
            set
            {
                _identifier = value;
            }
        }

        [MessageBodyMember(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/eventing", Name = "Renew", Order = 0)]
        public Renew Body
        {
            // The getter returns this and the setter copies the given Renew into this, so the body
            // and the request are one object.
            get { return this; }
            set
            {
                this.Copy(value);
            }
        }

        public RenewRequest()
        {
            this.Identifier = new Identifier();
        }

        public RenewRequest(Identifier id, Renew renew)
        {
            this.Identifier = id;
            this.Body = renew;
        }
    }
}
