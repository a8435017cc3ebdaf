/*
 * Manages one connection to the document server at a time and reports each outcome as a text
 * message. Connect first drops any previous connection and records the target in _attempt. It then
 * builds a RemoteConnection with this object as its listener, and that connection calls back
 * Connected or Faulted from inside its own Connect. Connected wraps the open ServerConnection in a
 * RemoteApi, hands it to the IConnected object and saves _attempt as the settings. Only after that
 * does it set the credentials that GetStatus and callers test.
 */
using System;
using System.Net;
using System.Security;
using Ascon.Pilot.Common.DataProtection;
using Ascon.Pilot.Server.Api;
using DraftRecognizer.Common;
using Pilot.Connection.Remote;
using Pilot.Connection.Settings;

namespace Pilot.Connection
{
    /// <summary>
    /// Connects to the document server and hands the remote API to the connected object. Each
    /// Connect raises ConnectionStateMessage exactly once, with its outcome, because callers wait
    /// for that one message. The settings of a successful connection are saved for the next start.
    /// </summary>
    public class Client : IConnectionListener, IDisposable
    {
        private readonly IConnected _connected;
        private readonly string _appName;
        private readonly IConnectionSettingsReader _settingsReader;
        private RemoteConnection _connection;
        /// <summary>
        /// Settings of the latest Connect call. Connected saves it and reads its Url and Login, and
        /// the messages use ?. because Disconnected or Faulted may run before any Connect.
        /// </summary>
        private ConnectionSettings _attempt;

        public Client(IConnected connected, string appName, IDirectoryProvider directoryProvider)
        {
            _connected = connected;
            _appName = appName;
            _settingsReader = new ConnectionSettingsReader(directoryProvider);
        }

        public event EventHandler<string> ConnectionStateMessage;

        /// <summary>
        /// Null while not connected.
        /// </summary>
        public ConnectionCredentials GetConnectionCredentials { get; private set; }

        public string GetStatus()
        {
            return GetConnectionCredentials == null ? "Disconnected" : "Connected";
        }

        /// <summary>
        /// Connects with the saved settings.
        /// </summary>
        public void Connect(int licenseCode)
        {
            ConnectionSettings settings;
            try
            {
                settings = _settingsReader.Read();
            }
            catch (Exception ex)
            {
                // A settings file that cannot be read or parsed ends this call with a message
                // instead of an exception.
                OnMessage($"{_appName}: cannot read the connection settings: {ex.Message}");
                return;
            }

            if (settings == null)
            {
                OnMessage($"{_appName}: no saved connection settings; connect with a url, login and password");
                return;
            }

            Connect(settings.Url, settings.Login, SecureStringEx.ConvertToSecureString(settings.Password), licenseCode);
        }

        public void Connect(string url, string login, SecureString password, int licenseCode)
        {
            // Clearing the old connection and credentials first means a failing new attempt leaves
            // GetStatus at Disconnected.
            _connection?.Dispose();
            GetConnectionCredentials = null;
            _attempt = new ConnectionSettings
            {
                Url = url,
                Login = login,
                Password = new NetworkCredential(string.Empty, password).Password
            };
            _connection = new RemoteConnection(url, this);
            // _attempt must be set before this call, since Connected or Faulted runs within it.
            _connection.Connect(login, password, licenseCode);
        }

        public void Connected()
        {
            try
            {
                // If OnConnected throws, the settings are not saved. Either failure goes to
                // Faulted, which disposes the connection and leaves the credentials null.
                _connected.OnConnected(new RemoteApi(_connection.ServerConnection));
                _settingsReader.Save(_attempt);
            }
            catch (Exception ex)
            {
                Faulted(ex);
                return;
            }

            GetConnectionCredentials = new ConnectionCredentials(_attempt.Url, _attempt.Login);
            OnMessage($"{_appName} connected to {_attempt.Url} as {_attempt.Login}");
        }

        public void Disconnected(Exception exception = null)
        {
            GetConnectionCredentials = null;
            OnMessage(exception == null
                ? $"{_appName} disconnected from {_attempt?.Url}"
                : $"{_appName} disconnected from {_attempt?.Url}: {exception.Message}");
        }

        public void Faulted(Exception ex)
        {
            _connection?.Dispose();
            GetConnectionCredentials = null;
            OnMessage($"{_appName} could not connect to {_attempt?.Url}: {ex.Message}");
        }

        public void Dispose()
        {
            _connection?.Dispose();
        }

        private void OnMessage(string message)
        {
            ConnectionStateMessage?.Invoke(this, message);
        }
    }
}
