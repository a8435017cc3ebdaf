/*
 * Wraps System.ServiceProcess.ServiceController for one named Windows service. It turns the
 * service status into short lowercase words and passes start, stop and wait calls through.
 */
using System;
using System.ServiceProcess;

namespace DraftSearch.Console
{
    internal class WindowsServiceController : IServiceController
    {
        private readonly ServiceController _service;

        public WindowsServiceController(string serviceName)
        {
            _service = new ServiceController(serviceName);
        }

        /// <summary>
        /// Running, Stopped, Paused, StopPending and StartPending each map to their own word;
        /// ContinuePending and PausePending fall through to "status changing".
        /// </summary>
        public string GetStatus()
        {
            if (_service == null)
                return "not installed";

            switch (_service.Status)
            {
                case ServiceControllerStatus.Running:
                    return "running";
                case ServiceControllerStatus.Stopped:
                    return "stopped";
                case ServiceControllerStatus.Paused:
                    return "paused";
                case ServiceControllerStatus.StopPending:
                    return "stopping";
                case ServiceControllerStatus.StartPending:
                    return "starting";
                default:
                    return "status changing";
            }
        }

        public string GetServiceVersion()
        {
            return "";
        }

        public ServiceControllerStatus GetServiceControllerStatus()
        {
            return _service.Status;
        }

        public void Dispose()
        {
            // Releases the handle held by the underlying ServiceController.
            _service?.Dispose();
        }

        public void Start()
        {
            _service.Start();
        }

        public void Start(string[] args)
        {
            // These values become the service's start arguments.
            _service.Start(args);
        }

        public void Stop()
        {
            _service.Stop();
        }

        /// <summary>
        /// Blocks with no time limit until the service reaches the requested status.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus status)
        {
            _service.WaitForStatus(status);
        }
    }
}
