using System.ServiceModel;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// Client of a local endpoint that takes any message, by endpoint configuration name.
    /// </summary>
    public class WSEventingSender : ClientBase<IOneWay>
    {
        public WSEventingSender(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
        }
    }
}
