/*
 * Picks the service controller by operating system at run time: the Windows controller for the
 * named service, or else the Linux controller, which ignores the name.
 */
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace DraftSearch.Console
{
    internal class ServiceControllerFactory : IServiceControllerFactory
    {
        public IServiceController GetServiceController(string serviceName)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return new WindowsServiceController(serviceName);

            return new LinuxServiceController();
            
        }
    }
}
