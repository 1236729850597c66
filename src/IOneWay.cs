/*
 * Sends a raw Message over a request channel, matching any action, with IsOneWay set to false.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MinoTia.WSEventing
{
    [ServiceContract]
    public interface IOneWay : IRequestChannel
    {
        [OperationContract(ReplyAction = "*", Action = "*", IsOneWay=false)]
        void OneWay(Message message);

        
    }
}
