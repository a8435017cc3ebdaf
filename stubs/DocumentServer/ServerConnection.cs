// Stand-in for the document server's connection entry point. It opens the in-memory server for a
// URL (InMemoryServer) and then asks for the login, password and licence code. The licence step
// plays the licence server and always refuses: nothing here makes it accept. Not the server's own
// library.
using System;
using System.Security;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;

namespace Ascon.Pilot.Server.Api
{
    public class ConnectionCredentials
    {
        public ConnectionCredentials(string serverUrl, string username)
        {
            ServerUrl = serverUrl;
            Username = username;
        }

        public string ServerUrl { get; }
        public string Username { get; }
    }

    /// <summary>
    /// One client's session on the server: it holds that client's callbacks, rules and commands.
    /// </summary>
    public class ServerConnection : IServerApi, IFileArchiveApi, IEventsApi, ICommandsApi, IDisposable
    {
        private readonly string _url;
        private InMemoryServer _server;

        public ServerConnection(string url)
        {
            _url = url;
        }

        internal IServerCallback ServerCallback { get; private set; }
        internal IEventsCallback EventsCallback { get; private set; }
        internal ICommandsCallback CommandsCallback { get; private set; }
        internal DRule[] Rules { get; private set; } = new DRule[0];

        public void Open()
        {
            _server = InMemoryServer.At(_url);
            _server.Attach(this);
        }

        /// <summary>
        /// The stand-in has no accounts to check; the licence server refuses every licence code.
        /// </summary>
        public void Login(string login, SecureString password, int licenseCode)
        {
            throw new UnauthorizedAccessException(
                $"The licence server refused licence code {licenseCode}: no licence is available.");
        }

        public IServerApi GetServerApi(IServerCallback callback)
        {
            ServerCallback = callback;
            return this;
        }

        public IFileArchiveApi GetFileArchiveApi()
        {
            return this;
        }

        public IEventsApi GetEventsApi(IEventsCallback callback)
        {
            EventsCallback = callback;
            return this;
        }

        public ICommandsApi GetCommandsApi(ICommandsCallback callback)
        {
            CommandsCallback = callback;
            return this;
        }

        public DDatabaseInfo OpenDatabase()
        {
            return _server.OpenDatabase();
        }

        public INMetadata GetMetadata(long version)
        {
            return _server.GetMetadata();
        }

        public void AddSearch(DSearchDefinition definition)
        {
            ServerCallback?.NotifySearchResult(_server.Search(definition));
        }

        public DObject[] GetObjects(Guid[] ids)
        {
            return _server.GetObjects(ids);
        }

        public byte[] GetFile(Guid fileId)
        {
            return _server.GetFile(fileId);
        }

        public void SubscribeRules(DRule[] rules)
        {
            Rules = rules;
        }

        public void RegisterCommand(string commandName)
        {
            _server.RegisterCommand(commandName, this);
        }

        public void PublishCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
        {
            _server.PublishCommandResult(requestId, data, result);
        }

        public void Dispose()
        {
            _server?.Detach(this);
            _server = null;
        }
    }
}
