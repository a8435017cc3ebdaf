/*
 * Declares the contracts the draft search server wires together: an admin command channel over a
 * named pipe (server, controller and command processor), plus the search server and search index
 * abstractions. The global usings expose the server's namespaces to every file of the project.
 */
global using global::DraftSearch.Server;
global using global::DraftSearch.Server.Pipe;
global using global::DraftSearch.Server.Processor;

using System;
using System.Security;
using System.Threading.Tasks;
using Ascon.Pilot.Server.Api;
using DraftRecognizer.Common;

namespace DraftSearch.Server.Pipe {

    internal interface IPipeCommandController {
        Task StartAsync();
        Task ProcessCommand(PipeCommand command);
    }

    internal interface IPipeCommandsProcessor {
        Task<string> ConnectAsync();
        Task<string> ConnectAsync(string url, string login, SecureString secureString);
        Task DoBackupAsync(string backupFilePath);
        Task IndexAsync();
        /// <summary>
        /// Returns null when there is no connection, and the status reply then prints "No
        /// connection".
        /// </summary>
        ConnectionCredentials? GetConnectionCredentials();
        string GetStatus();
    }

    internal interface IPipeServer : IDisposable {
        Task StartAsync(IPipeCommandController listener);
        void SendToAdminClient(string message);
    }
}
namespace DraftSearch.Server {

    internal interface ICommandsHandler {
        void RegisterCommand(string commandName);
    }

    internal interface ISearchResultListener {
        void OnResult(Ascon.Pilot.DataClasses.DSearchResult result);
    }
    public interface ITextSearchServer {
        Task IndexDatabaseAsync();
    }
}
namespace DraftSearch.Server.Processor {
    /// <summary>
    /// Index jobs go to the Hangfire "indexing" queue and searches to the "search" queue. Each job
    /// is set for no automatic retries, so a job that throws stays failed.
    /// </summary>
    public interface ISearchIndex : IDisposable {
        /// <summary>
        /// Implementations read the directory provider in later calls, so Init comes before any
        /// job.
        /// </summary>
        void Init(IDirectoryProvider directoryProvider, Pilot.Connection.Remote.IRemoteCommandsApi remoteCommandsApi);
        [Hangfire.QueueAttribute("indexing")]
        [Hangfire.AutomaticRetryAttribute(Attempts = 0)]
        void AddDocument(Model model);
        [Hangfire.QueueAttribute("indexing")]
        [Hangfire.AutomaticRetryAttribute(Attempts = 0)]
        void UpdateDocument(Model model);
        [Hangfire.QueueAttribute("indexing")]
        [Hangfire.AutomaticRetryAttribute(Attempts = 0)]
        void DeleteDocument(Model model);
        [Hangfire.QueueAttribute("search")]
        [Hangfire.AutomaticRetryAttribute(Attempts = 0)]
        void Search(DraftSearchRequest request, Guid requestId);
        [Hangfire.QueueAttribute("indexing")]
        [Hangfire.AutomaticRetryAttribute(Attempts = 0)]
        void Clear();
    }
}
