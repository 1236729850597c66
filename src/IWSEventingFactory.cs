/*
 * Declares the WS-Eventing Subscribe operation as a document-style XmlSerializer contract, so
 * request and response bodies keep the spec's element layout.
 */
using System;
using System.Xml.Serialization;
using System.ServiceModel;

//https://ws.apache.org/wsrf/docs/wseventing_ws_spec_faq.html#q3p6_1

namespace MinoTia.WSEventing
{
    [ServiceContract(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/eventing")]
    [XmlSerializerFormat(Style = OperationFormatStyle.Document)]
    public interface IWSEventingFactory
    {
        /// <summary>
        /// Subscribe may fault with SupportedDeliveryMode or SupportedDialect details listing what
        /// the source accepts. It can also join a transaction that the client flows in.
        /// </summary>
        [FaultContract(typeof(SupportedDeliveryMode))]
        [FaultContract(typeof(SupportedDialect))]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract(
            Action="http://schemas.xmlsoap.org/ws/2004/08/eventing/Subscribe",
            ReplyAction="http://schemas.xmlsoap.org/ws/2004/08/eventing/SubscribeResponse")]
        SubscribeResponse Subscribe(SubscribeRequest request);
    }
}
