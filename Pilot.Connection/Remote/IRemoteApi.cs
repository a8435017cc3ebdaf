/*
 * Gathers the remote connection's entry points in one object, which hands out the server, events,
 * file archive and command APIs. Metadata version, changeset and search result notifications go to
 * the listener set through SetRemoteApiListener. Command callbacks follow
 * CommandRequestedDelegate: they take a command name, request id and parameter buffer, and return
 * a Task.
 */
using System;
using System.Threading.Tasks;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;

namespace Pilot.Connection.Remote
{
    /// <summary>
    /// Коллбэк для запросов команд
    /// </summary>
    /// <param name="commandName">Имя команды</param>
    /// <param name="requestId">Id запроса</param>
    /// <param name="data">Буфер параметров вызова</param>
    public delegate Task CommandRequestedDelegate(string commandName, Guid requestId, byte[] data);

    public interface IRemoteApi
    {
        IServerApi GetServerApi();
        IRemoteEventsApi GetEventsApi();
        IFileArchiveApi GetFileArchiveApi();
        IRemoteCommandsApi GetRemoteCommandsApi();
        void SetRemoteApiListener(IRemoteApiListener listener);
    }

    public interface IRemoteApiListener
    {
        void NotifyMetadataChanged(long version);
        void NotifyChangeSet(DChangeset changeSet);
        void NotifySearchResult(DSearchResult searchResult);
    }
}
