/*
 * Wires the draft search server, a Pilot client and a pipe service into one long-running service.
 * The constructor builds the server, passes it to the client, then passes both to the pipe
 * service. Start opens the pipe listener and connects the client on a thread-pool task, and
 * Dispose tears all three down.
 */
using System;
using System.Threading.Tasks;
using DraftRecognizer.Common;
using DraftSearch.Server.Processor;
using DraftSearch.Server;
using DraftSearch.Server.Pipe;
using log4net;
using Pilot.Connection;
using LogManager = log4net.LogManager;

namespace DraftSearch.Console
{
    internal class DraftSearchService : IDisposable
    {
        /// <summary>
        /// Entries are logged under the logger name of the DraftSearchServer type, not this class.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DraftSearchServer));

        private readonly DraftSearchServer _draftSearchServer;
        private readonly Client _client;
        private readonly PipeService _pipeService;

        public DraftSearchService(ISearchIndex searchIndex, IDirectoryProvider directoryProvider)
        {
            var connectionLogger = new ConnectionLogger(Logger);
            _draftSearchServer = new DraftSearchServer(connectionLogger, directoryProvider, searchIndex);
            _client = new Client(_draftSearchServer, ServerFriendlyName.SERVER_FRIENDLY_NAME, directoryProvider);
            _client.ConnectionStateMessage += ClientOnConnectionStateMessage;
            // The same value 111 is passed here and to Client.Connect in Start.
            _pipeService = new PipeService(_client, 111, _draftSearchServer);
        }

        public void Start()
        {
            _pipeService.StartAsync();
            // Start returns at once and waits for neither the pipe listener nor the connection.
            Task.Run(() => _client.Connect(111));
        }

        private static void ClientOnConnectionStateMessage(object sender, string e)
        {
            Logger.Info(e);
            System.Console.WriteLine(e);
        }

        public void Dispose()
        {
            _pipeService?.Dispose();
            _client?.Dispose();
            // Disposes in reverse order of creation, so the pipe service stops before the client
            // and server it uses.
            _draftSearchServer?.Dispose();
        }
    }
}
