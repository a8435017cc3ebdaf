/*
 * Abstracts control of an operating-system service, so the command-line commands can start, stop
 * and query it through a platform-specific implementation chosen by a factory.
 */
using System.ServiceProcess;

namespace DraftSearch.Console
{
    internal interface IServiceController : System.IDisposable
    {
        void Start();
        void Start(string[] args);
        void Stop();
        void WaitForStatus(ServiceControllerStatus status);
        string GetStatus();
        string GetServiceVersion();
        ServiceControllerStatus GetServiceControllerStatus();
    }

    internal interface IServiceControllerFactory
    {
        IServiceController GetServiceController(string serviceName);
    }
}
