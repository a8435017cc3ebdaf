/*
 * Service controller used on platforms other than Windows. Start, Stop and all three status
 * queries throw PlatformNotSupportedException, so the status, start and stop commands fail on
 * those platforms.
 */
using System;
using System.ServiceProcess;

namespace DraftSearch.Console
{
    internal class LinuxServiceController : IServiceController
    {
        public void Dispose()
        {
            
        }

        public void Start()
        {
            throw new PlatformNotSupportedException();
        }

        public void Start(string[] args)
        {
            throw new PlatformNotSupportedException();
        }

        public void Stop()
        {
            throw new PlatformNotSupportedException();
        }

        /// <summary>
        /// Returns immediately without waiting, and Dispose likewise does nothing.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus status)
        {
        }

        public string GetStatus()
        {
            throw new PlatformNotSupportedException();
        }

        public string GetServiceVersion()
        {
            throw new PlatformNotSupportedException();
        }

        public ServiceControllerStatus GetServiceControllerStatus()
        {
            throw new PlatformNotSupportedException();
        }
    }
}
