/*
 * Receives search commands from Pilot clients. Registering a command name binds it to a callback
 * that decodes the UTF-8 JSON payload into a DraftSearchRequest. The callback then queues a
 * Hangfire job that runs the search with the client's request id, and it returns a completed task
 * without waiting for that search.
 */
using System;
using System.Threading.Tasks;
using DraftRecognizer.Common;
using DraftSearch.Server.Processor;
using Hangfire;
using log4net;
using Newtonsoft.Json;
using Pilot.Connection.Remote;
using System.Linq.Expressions;
using System.Text;

namespace DraftSearch.Server
{
    /// <summary>
    /// Class for processing requests from Pilot client 
    /// </summary>
    internal class CommandsHandler : ICommandsHandler
    {
        private readonly IRemoteCommandsApi _remoteCommands;

        public CommandsHandler(IRemoteCommandsApi remoteCommands, ISearchIndex searchIndex)
        {
            _remoteCommands = remoteCommands;
        }

        public void RegisterCommand(string commandName)
        {
            _remoteCommands.RegisterCommand(commandName, Callback);
        }

        private Task Callback(string commandName, Guid requestId, byte[] data)
        {
            var searchRequest = JsonConvert.DeserializeObject<DraftSearchRequest>(Encoding.UTF8.GetString(data));
            
            // The request id goes with the job so the search result can be tied back to this call.
            BackgroundJob.Enqueue<ISearchIndex>(j => j.Search(searchRequest, requestId));
            return Task.CompletedTask;
        }
    }
}
