// Stand-in for the Microsoft.AspNetCore.Hosting.WindowsServices package, which is not served: runs
// a web host as an OS service through System.ServiceProcess's ServiceBase. Off Windows ServiceBase
// throws PlatformNotSupportedException.
using System.ServiceProcess;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public static class WebHostWindowsServiceExtensions
    {
        /// <summary>
        /// Blocks until the service stops.
        /// </summary>
        public static void RunAsService(this IWebHost host)
        {
            ServiceBase.Run(new WebHostService(host));
        }

        private class WebHostService : ServiceBase
        {
            private readonly IWebHost _host;

            public WebHostService(IWebHost host)
            {
                _host = host;
            }

            protected override void OnStart(string[] args)
            {
                _host.Start();
            }

            protected override void OnStop()
            {
                _host.StopAsync().GetAwaiter().GetResult();
                _host.Dispose();
            }
        }
    }
}
