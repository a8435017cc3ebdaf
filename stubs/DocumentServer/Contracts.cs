// Stand-in for the document server's API contracts: the calls a client makes to the server and
// the callbacks the server makes to a client. Not the server's own library.
using System;
using System.Threading.Tasks;
using Ascon.Pilot.DataClasses;

namespace Ascon.Pilot.Server.Api.Contracts
{
    public enum ServerCommandResult
    {
        Success,
        Failed
    }

    public interface IServerApi
    {
        DDatabaseInfo OpenDatabase();
        INMetadata GetMetadata(long version);
        /// <summary>
        /// The answer comes later, through IServerCallback.NotifySearchResult.
        /// </summary>
        void AddSearch(DSearchDefinition definition);
        DObject[] GetObjects(Guid[] ids);
    }

    public interface IServerCallback
    {
        void NotifyMetadataChanged(long version);
        void NotifyChangeset(DChangeset changeset);
        void NotifySearchResult(DSearchResult searchResult);
    }

    public interface IFileArchiveApi
    {
        byte[] GetFile(Guid fileId);
    }

    public interface IEventsApi
    {
        /// <summary>
        /// Replaces the rules this connection listens with.
        /// </summary>
        void SubscribeRules(DRule[] rules);
    }

    public interface IEventsCallback
    {
        void NotifyRuleChanges(Guid ruleId, DChangesetData data);
    }

    public interface ICommandsApi
    {
        void RegisterCommand(string commandName);
        void PublishCommandResult(Guid requestId, byte[] data, ServerCommandResult result);
    }

    public interface ICommandsCallback
    {
        Task InvokeCommand(string commandName, Guid requestId, byte[] data);
    }
}
