using System.Configuration;

namespace MinoTia.WSEventing
{
    /// <summary>
    /// A background service that the host configures, starts and stops.
    /// </summary>
    public interface IService
    {
        void SetConfiguration(Configuration configuration);

        void StartService();

        void StopService();
    }
}
