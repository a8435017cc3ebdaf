using System;
using System.Security;
using Ascon.Pilot.Server.Api;

namespace Pilot.Connection.Remote
{
    /// <summary>
    /// Opens the document server's connection at one URL and tells the listener how it went.
    /// </summary>
    public class RemoteConnection : IDisposable
    {
        private readonly string _url;
        private readonly IConnectionListener _listener;

        public RemoteConnection(string url, IConnectionListener listener)
        {
            _url = url;
            _listener = listener;
        }

        /// <summary>
        /// The open connection once Connect succeeded, otherwise null.
        /// </summary>
        public ServerConnection ServerConnection { get; private set; }

        public void Connect(string login, SecureString password, int licenseCode)
        {
            var connection = new ServerConnection(_url);
            try
            {
                connection.Open();
                connection.Login(login, password, licenseCode);
            }
            catch (Exception ex)
            {
                connection.Dispose();
                _listener.Faulted(ex);
                return;
            }

            ServerConnection = connection;
            _listener.Connected();
        }

        public void Dispose()
        {
            ServerConnection?.Dispose();
            ServerConnection = null;
        }
    }
}
