using System;
using System.ServiceModel;
using MinoTia.WSEventing.Notifications;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// Client of a local endpoint that takes any message, by endpoint configuration name. Its
    /// ChannelFactory gives channels that send each message to that endpoint's address.
    /// </summary>
    public class WSEventingSender : ClientBase<IOneWay>
    {
        private CustomClientChannel<IOneWay> _channelFactory;

        public WSEventingSender(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
            _channelFactory = new CustomClientChannel<IOneWay>(endpointConfigurationName, null, AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
        }

        public new ChannelFactory<IOneWay> ChannelFactory
        {
            get { return _channelFactory; }
        }
    }
}
