/*
 * Declares the WS-Eventing operations on an existing subscription: querying its status, renewing
 * it and cancelling it. Each operation is bound to its spec action and reply-action URIs and uses
 * XmlSerializer document style.
 */
using System;
using System.ServiceModel;
using System.Xml.Serialization;

namespace MinoTia.WSEventing
{
    [ServiceContract(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/eventing")]
    [XmlSerializerFormat(Style = OperationFormatStyle.Document)]
    public interface IWSEventingOperation
    {
        
        /// <summary>
        /// All three operations allow transaction flow, so a transaction supplied by the client can
        /// span the call and the work done for it.
        /// </summary>
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract(
            Action = "http://schemas.xmlsoap.org/ws/2004/08/eventing/GetStatus",
            ReplyAction = "http://schemas.xmlsoap.org/ws/2004/08/eventing/GetStatusResponse")]
        GetStatusResponse GetStatus(GetStatusRequest request);

        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract(
            Action = "http://schemas.xmlsoap.org/ws/2004/08/eventing/Renew",
            ReplyAction = "http://schemas.xmlsoap.org/ws/2004/08/eventing/RenewResponse")]
        RenewResponse Renew(RenewRequest request);

        /// <summary>
        /// The attributes are listed in a different order from the other two operations, which has
        /// no effect. Unsubscribe still allows transaction flow.
        /// </summary>
        [OperationContract(
            Action = "http://schemas.xmlsoap.org/ws/2004/08/eventing/Unsubscribe",
            ReplyAction = "http://schemas.xmlsoap.org/ws/2004/08/eventing/UnsubscribeResponse")]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        UnsubscribeResponse Unsubscribe(UnsubscribeRequest request);
    }
}
