/*
 * Takes the whole untyped Message for any action, so each notification arrives without being split
 * into typed parameters.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MinoTia.WSEventing
{
    [ServiceContract]
    [XmlSerializerFormat]
    public interface IWSEventingDispatcher
    {
        
        [OperationContract(ReplyAction = "*", Action = "*", IsOneWay=false)]
        void Notification(Message message);
        
    }
}
