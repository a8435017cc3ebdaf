/*
 * Groups the APIs of one open ServerConnection and forwards the server's metadata, change set and
 * search notices to a single listener.
 */
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;

namespace Pilot.Connection.Remote
{
    /// <summary>
    /// The parts of one open connection's API, with the server's notices passed to one listener.
    /// </summary>
    public class RemoteApi : IRemoteApi, IServerCallback
    {
        private readonly IServerApi _serverApi;
        private readonly IFileArchiveApi _fileArchiveApi;
        private readonly RemoteEventsApi _eventsApi;
        private readonly RemoteCommandsApi _commandsApi;
        private IRemoteApiListener _listener;

        public RemoteApi(ServerConnection connection)
        {
            // Passing this registers the object as the server callback, so notices can arrive
            // before SetRemoteApiListener; until a listener is set, the ?. calls below drop them.
            _serverApi = connection.GetServerApi(this);
            _fileArchiveApi = connection.GetFileArchiveApi();
            _eventsApi = new RemoteEventsApi(connection);
            _commandsApi = new RemoteCommandsApi(connection);
        }

        public IServerApi GetServerApi()
        {
            return _serverApi;
        }

        public IRemoteEventsApi GetEventsApi()
        {
            return _eventsApi;
        }

        public IFileArchiveApi GetFileArchiveApi()
        {
            return _fileArchiveApi;
        }

        public IRemoteCommandsApi GetRemoteCommandsApi()
        {
            return _commandsApi;
        }

        /// <summary>
        /// A later call replaces the earlier listener, and null stops the forwarding.
        /// </summary>
        public void SetRemoteApiListener(IRemoteApiListener listener)
        {
            _listener = listener;
        }

        void IServerCallback.NotifyMetadataChanged(long version)
        {
            _listener?.NotifyMetadataChanged(version);
        }

        /// <summary>
        /// Each change set notice is passed on as it is; the rule-matched changes come separately
        /// through RemoteEventsApi.
        /// </summary>
        void IServerCallback.NotifyChangeset(DChangeset changeset)
        {
            _listener?.NotifyChangeSet(changeset);
        }

        void IServerCallback.NotifySearchResult(DSearchResult searchResult)
        {
            _listener?.NotifySearchResult(searchResult);
        }
    }
}
