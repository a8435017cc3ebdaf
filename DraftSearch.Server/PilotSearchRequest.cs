/*
 * Turns Pilot's callback-based search into an awaitable task. SearchObjectsAsync stores a
 * completion source keyed by the definition id, submits the search and returns that source's task.
 * OnResult, reached through RemoteApiListener, completes the task whose key matches the result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;

namespace DraftSearch.Server
{
    /// <summary>
    /// class for search in Pilot database  
    /// </summary>
    internal class PilotSearchRequest : ISearchResultListener
    {
        private readonly IServerApi _serverApi;

        private readonly Dictionary<Guid, TaskCompletionSource<DSearchResult>> _keepers =
            new Dictionary<Guid, TaskCompletionSource<DSearchResult>>();

        public PilotSearchRequest(IServerApi serverApi, RemoteApiListener remoteApiListener)
        {
            _serverApi = serverApi;
            
            remoteApiListener.RegisterSearchListener(this);
        }

        public Task<DSearchResult> SearchObjectsAsync(DSearchDefinition definition)
        {
            var source = new TaskCompletionSource<DSearchResult>();
            // The entry is stored before AddSearch so that a result arriving straight away still
            // finds it.
            _keepers[definition.Id] = source;
            _serverApi.AddSearch(definition);
            return source.Task;
        }

        public void OnResult(DSearchResult result)
        {
            // Results whose definition id was never submitted through this instance are ignored.
            if (_keepers.TryGetValue(result.SearchDefinitionId, out var source))
            {
                source.SetResult(result);
            }
        }
    }
}
