/*
 * Message contract for a WS-Eventing RenewResponse whose body is the object itself; setting Body
 * copies the given result into this instance.
 */
using MinoTia.WSEventing.Common;
using System.ServiceModel;

namespace MinoTia.WSEventing
{
    [MessageContract]
    public class RenewResponse : RenewResult
    {
        [MessageBodyMember(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/eventing", Name = "RenewResponse", Order = 0)]
        public RenewResult Body
        {
            get { return this; }
            set
            {
                this.Copy(value);
            }
        }

        public RenewResponse() { }

        public RenewResponse(RenewResult result)
        {
            this.Body = result;
        }
    }
}
