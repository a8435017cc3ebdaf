/*
 * Connects the draft search service to a Pilot server and keeps a full-text index of drawing
 * files. OnConnected must run first: it opens the database, names the index directory after the
 * database id and initialises the index. It also starts listening for object changes that flow
 * into ChangeProcessor and registers the "PilotDraftSearch.Search" command. IndexDatabaseAsync
 * rebuilds the index by queuing a clear, searching the database for file-bearing objects and
 * feeding each one to the change processor as added. Dispose releases the index.
 */
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using DraftRecognizer.Common;
using DraftSearch.Server.Processor;
using Hangfire;
using log4net;
using Pilot.Connection;
using Pilot.Connection.Remote;
using Pilot.Connection.Rules;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;

namespace DraftSearch.Server
{
    public class DraftSearchServer : IConnected, ITextSearchServer, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DraftSearchServer));
        private readonly IConnectionLogger _connectionLogger;
        private readonly IDirectoryProvider _directoryProvider;
        private readonly ISearchIndex _searchIndex;
        private ChangeProcessor _changeProcessor;
        private IServerApi _serverApi;
        private RemoteApiListener _remoteApiListener;

        public DraftSearchServer(IConnectionLogger connectionLogger, IDirectoryProvider directoryProvider, ISearchIndex searchIndex)
        {
            _searchIndex = searchIndex;
            _connectionLogger = connectionLogger;
            _directoryProvider = directoryProvider;
        }

        public void OnConnected(IRemoteApi remoteApi)
        {
            // The listener is attached before any search, because PilotSearchRequest gets its
            // results through it.
            _remoteApiListener = new RemoteApiListener();
            remoteApi.SetRemoteApiListener(_remoteApiListener);

            var eventsApi = remoteApi.GetEventsApi();

            var rulesManager = new DraftSearchRulesManager();

            _serverApi = remoteApi.GetServerApi();
            var databaseInfo = _serverApi.OpenDatabase();

            // The database name is set before the provider reaches FileLoader and the index, so
            // both work under this database's directory.
            _directoryProvider.DatabaseName =databaseInfo.DatabaseId.ToString();

            var fileArchive = remoteApi.GetFileArchiveApi();
            var loader = new FileLoader(fileArchive, _directoryProvider);

            var commandsApi = remoteApi.GetRemoteCommandsApi();
            _searchIndex.Init(_directoryProvider, commandsApi);

            _changeProcessor = new ChangeProcessor(loader);
            var changesHandler = new EventsChangesHandler(eventsApi, rulesManager, _connectionLogger, _changeProcessor, false);
            changesHandler.StartListen();
            
            var commandsHandler = new CommandsHandler(commandsApi, _searchIndex);
            commandsHandler.RegisterCommand("PilotDraftSearch.Search");
        }


        public async Task IndexDatabaseAsync()
        {
            // _serverApi, _remoteApiListener and _changeProcessor are only set in OnConnected, so
            // this method needs a connection to have been made first.
            if (_searchIndex == null)
                throw new Exception("Text search server not initialized");

            BackgroundJob.Enqueue<ISearchIndex>(j => j.Clear());

            try
            {
                var database = _serverApi.OpenDatabase();
                var metadata = _serverApi.GetMetadata(database.MetadataVersion);
               
                // Candidate types are the one named "File" and every type flagged HasFiles.
                var searchTypes = metadata.Types.Where(t => t.Name == "File" || t.HasFiles).ToArray();
                
                var idStringBuilder = new StringBuilder();
                var typesQuantity = searchTypes.Length;
                for (int i =0 ; i < typesQuantity; i++)
                {
                    var searchType = searchTypes[i];
                    // For two types the text becomes "&#32;A OR &#32;B", with no separator after
                    // the last id.
                    idStringBuilder.Append($"&#32;{searchType.Id}");
                    if (i != typesQuantity-1)
                        idStringBuilder.Append(" OR ");
                }
                
                var def = new DSearchDefinition {Id = Guid.NewGuid(), Request = {SearchKind = SearchKind.Full}};

                // With two type ids A and B the query reads " +DObject\.TypeId:(&#32;A OR &#32;B)
                // +DObject\.State\.State:(&#32;0 OR &#32;3)", so an object must match one of the
                // types and have state 0 or 3.
                def.Request.SearchString = $" +DObject\\.TypeId:({idStringBuilder})" +
                                           " +DObject\\.State\\.State:(&#32;0" +
                                           " OR &#32;3)";
                Logger.Info(def.Request.SearchString);

                // Constructing the request registers it as the listener's only search receiver,
                // replacing any earlier one.
                var request = new PilotSearchRequest(_serverApi, _remoteApiListener);

                // Completes when the server sends back a result carrying this definition's id.
                var filterResult = await request.SearchObjectsAsync(def);

                // Found ids are fetched 1000 at a time; 2500 ids give three GetObjects calls of
                // 1000, 1000 and 500.
                var objects = filterResult.Found.Batch(1000);
                foreach (var item in objects)
                {
                    var descriptors = _serverApi.GetObjects(item.ToArray());
                    foreach (var entity in descriptors)
                    {
                        // Each object is processed synchronously here, so large databases make
                        // this call slow; an object that fails is logged and the rest are still
                        // added.
                        try
                        {
                            _changeProcessor.Process(ChangeType.Added, entity);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Reindex error for object {entity.Id}", ex);
                        }
                    }
                }

                
            }

            catch (Exception ex)
            {
                // Any failure here is logged rather than rethrown, so the returned task still
                // completes normally.
                Logger.Error("Reindex error", ex);
            }
        }

        public void Dispose()
        {
            _searchIndex?.Dispose();
        }
    }
}
