using System.ServiceModel;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// The whole WS-Eventing contract of the subscription manager: Subscribe, and GetStatus,
    /// Renew and Unsubscribe.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/eventing")]
    [XmlSerializerFormat(Style = OperationFormatStyle.Document)]
    public interface IWSEventing : IWSEventingFactory, IWSEventingOperation
    {
    }
}
