/*
 * Runs the search server against an in-memory document server and checks the Hangfire jobs it
 * enqueues. ConnectedServer opens a connection to a fresh document server, installs a new
 * in-memory job storage and hands the connection to the server. Tests then change documents or
 * send commands and read the queues back. Change events reach the queues on the thread pool, so
 * tests poll for jobs. Search jobs are run by invoking the job's method on the index, and their
 * result is polled from the document server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;
using DraftRecognizer.Common;
using DraftSearch.Console;
using DraftSearch.Console.DirectoryProvider;
using DraftSearch.Server;
using DraftSearch.Server.Pipe;
using DraftSearch.Server.Processor;
using Hangfire;
using Hangfire.Common;
using Hangfire.InMemory;
using Hangfire.Logging;
using log4net;
using Newtonsoft.Json;
using Pilot.Connection;
using Pilot.Connection.Remote;
using Xunit;

namespace DraftSearch.Tests
{
    /// <summary>
    /// The server as Client leaves it after a connection, reached behind the licence step: the
    /// stand-in's connection is opened without it, and the program's own RemoteApi over it is
    /// handed to DraftSearchServer.OnConnected.
    /// </summary>
    internal sealed class ConnectedServer : IDisposable
    {
        private readonly ServerConnection _connection;
        private readonly InMemoryStorage _storage;

        public ConnectedServer(Action<InMemoryServer> setUp = null)
        {
            // A fresh Guid path gives every instance its own document server, so objects from one
            // test never appear in another.
            var url = "http://localhost:5545/" + Guid.NewGuid();
            Documents = InMemoryServer.At(url);
            // Set-up runs before the connection opens, so the types and objects it adds exist
            // before the server connects.
            setUp?.Invoke(Documents);
            // A web host started by an earlier test leaves Hangfire logging to its disposed logger.
            LogProvider.SetCurrentLogProvider(null);
            // A new storage per instance becomes Hangfire's current storage, so Enqueued sees only
            // jobs made since this constructor. This holds because the assembly turns off parallel
            // test runs.
            JobStorage.Current = _storage = new InMemoryStorage();

            _connection = new ServerConnection(url);
            _connection.Open();
            var directoryProvider = new DirectoryProviderFactory().CreateDirectoryProvider("tests-connection.json");
            Index = new DraftSearchIndex();
            Server = new DraftSearchServer(new ConnectionLogger(LogManager.GetLogger(typeof(ConnectedServer))), directoryProvider, Index);
            Server.OnConnected(new RemoteApi(_connection));
        }

        public InMemoryServer Documents { get; }
        public DraftSearchServer Server { get; }
        public DraftSearchIndex Index { get; }

        public List<Job> Enqueued(string queue)
        {
            // Reads at most the first 100 jobs of the queue, in the order the monitoring API
            // returns them.
            return _storage.GetMonitoringApi().EnqueuedJobs(queue, 0, 100).Select(j => j.Value.Job).ToList();
        }

        /// <summary>
        /// Change events are processed on the thread pool, so their jobs arrive a little later.
        /// </summary>
        public List<Job> WaitForEnqueued(string queue, int count)
        {
            // Polls every 20 ms for up to 10 seconds. After the deadline it returns whatever is
            // queued, so a missing job fails the caller's assertion instead of hanging.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (Enqueued(queue).Count < count && DateTime.UtcNow < deadline)
                Thread.Sleep(20);
            return Enqueued(queue);
        }

        public static DObject Drawing(int typeId, params string[] fileNames)
        {
            // Each name becomes one file of the actual snapshot, in the order given, each with its
            // own Guid. AssertDownloaded checks against the first file.
            var obj = new DObject { Id = Guid.NewGuid(), TypeId = typeId };
            foreach (var name in fileNames)
                obj.ActualFileSnapshot.Files.Add(new DFile { Id = Guid.NewGuid(), Name = name });
            return obj;
        }

        public void Dispose()
        {
            _connection.Dispose();
            _storage.Dispose();
        }
    }

    public class ConnectedJobsTests
    {
        /// <summary>
        /// Indexing jobs carry their Model as the first argument.
        /// </summary>
        private static Model ModelOf(Job job) => (Model) job.Args[0];

        private static void AssertDownloaded(Job job, DObject obj, byte[] body)
        {
            var model = ModelOf(job);
            Assert.Equal(obj.Id, model.ObjectId);
            // The download is saved under the file's Guid with the xps extension. It is read back
            // and then deleted so it does not outlive the test.
            Assert.Equal(obj.ActualFileSnapshot.Files[0].Id + ".xps", Path.GetFileName(model.FilePath));
            Assert.Equal(body, File.ReadAllBytes(model.FilePath));
            File.Delete(model.FilePath);
        }

        [Fact]
        public void ChangeEventsEnqueueIndexingJobsWithTheDownloadedFile()
        {
            using (var connected = new ConnectedServer())
            {
                var drawing = ConnectedServer.Drawing(1, "plan.xps");
                var pdf = ConnectedServer.Drawing(1, "plan.pdf");

                // The PDF is added first and must produce no job: the three jobs checked below are
                // only the drawing's add, update and delete.
                connected.Documents.AddObject(pdf, new byte[] { 9 });
                connected.Documents.AddObject(drawing, new byte[] { 1, 2, 3 });
                var added = connected.WaitForEnqueued("indexing", 1);
                // A new version of the drawing is a new file.
                var revised = ConnectedServer.Drawing(1, "plan.xps");
                // Reusing the drawing's Id makes this an update of the same object, while its file
                // gets a new Id.
                revised.Id = drawing.Id;
                connected.Documents.UpdateObject(revised, new byte[] { 4, 5 });
                var updated = connected.WaitForEnqueued("indexing", 2);
                connected.Documents.DeleteObject(drawing.Id);
                var jobs = connected.WaitForEnqueued("indexing", 3);

                Assert.Equal(new[] { "AddDocument", "UpdateDocument", "DeleteDocument" }, jobs.Select(j => j.Method.Name));
                Assert.All(jobs, j => Assert.Equal(typeof(ISearchIndex), j.Type));
                AssertDownloaded(added[0], drawing, new byte[] { 1, 2, 3 });
                // updated[1] is the second job, the update, so its path is named after the revised
                // file's Id and holds the new bytes.
                AssertDownloaded(updated[1], revised, new byte[] { 4, 5 });
                Assert.Equal(drawing.Id, ModelOf(jobs[2]).ObjectId);
                // A delete job carries only the object Id, with no file path.
                Assert.Null(ModelOf(jobs[2]).FilePath);
            }
        }

        [Fact]
        public async Task EachSearchCommandEnqueuesASearchThatPublishesFailedWhenTheRecognizerCannotRun()
        {
            using (var connected = new ConnectedServer())
            {
                var request = new DraftSearchRequest { RayAngles = new List<double> { 0, 90 }, AngularTolerance = 3, PageSize = 10 };
                // A failed run must not leave the one search pipe listening for the next search.
                foreach (var requestId in new[] { Guid.NewGuid(), Guid.NewGuid() })
                {
                    await connected.Documents.InvokeCommand("PilotDraftSearch.Search", requestId,
                        Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request)));

                    // The job is matched by its second argument, the request Id, so a job left
                    // from the first search does not match the second.
                    var job = Assert.Single(connected.Enqueued("search"), j => requestId.Equals(j.Args[1]));
                    Assert.Equal("Search", job.Method.Name);
                    Assert.Equal(new List<double> { 0, 90 }, ((DraftSearchRequest) job.Args[0]).RayAngles);
                    Assert.Equal(3, ((DraftSearchRequest) job.Args[0]).AngularTolerance);

                    // Invoking the method by reflection on the index runs the search on this
                    // thread, with no Hangfire worker involved.
                    job.Method.Invoke(connected.Index, job.Args.ToArray());

                    // The pipe's callback publishes from another thread.
                    ServerCommandResult result = default;
                    byte[] data = null;
                    var deadline = DateTime.UtcNow.AddSeconds(10);
                    // Polls every 20 ms for up to 10 seconds for the result published for this
                    // request Id.
                    while (!connected.Documents.TryGetCommandResult(requestId, out result, out data) && DateTime.UtcNow < deadline)
                        Thread.Sleep(20);
                    Assert.Equal(ServerCommandResult.Failed, result);
                    Assert.Null(data);
                }
            }
        }

        [Fact]
        public async Task IndexingTheDatabaseClearsThenAddsTheDrawingsOfFileTypes()
        {
            var file = ConnectedServer.Drawing(1, "a.xps");
            var withFiles = ConnectedServer.Drawing(2, "notes.txt", "b.dwfx");
            var pdfOnly = ConnectedServer.Drawing(2, "c.pdf");
            var folder = ConnectedServer.Drawing(3, "d.xps");
            // A drawing whose file cannot be downloaded is skipped, and the rest are still added.
            var missing = ConnectedServer.Drawing(1, "e.xps");
            // The database is built before connecting. The type 1 and type 2 objects with an xps
            // or dwfx file are indexed; the pdf-only drawing, the type 3 object and the object
            // without file content are not.
            using (var connected = new ConnectedServer(documents =>
                   {
                       documents.AddType(1, "File", false);
                       documents.AddObject(missing);
                       documents.AddType(2, "Drawing", true);
                       documents.AddType(3, "Folder", false);
                       documents.AddObject(file, new byte[] { 1 });
                       // Only the second file, the dwfx one, is indexed; the txt file's bytes are
                       // not used.
                       documents.AddObject(withFiles, new byte[] { 0 }, new byte[] { 2 });
                       documents.AddObject(pdfOnly, new byte[] { 3 });
                       documents.AddObject(folder, new byte[] { 4 });
                   }))
            {
                var client = new Client(connected.Server, "tests", new DirectoryProviderFactory().CreateDirectoryProvider("tests-connection.json"));

                // Indexing runs through the pipe commands processor with the server licence code,
                // as the admin pipe would run it.
                await new PipeCommandsProcessor(client, ServerLicense.LICENSE_CODE, connected.Server).IndexAsync();

                var jobs = connected.Enqueued("indexing");
                Assert.Equal(new[] { "Clear", "AddDocument", "AddDocument" }, jobs.Select(j => j.Method.Name));
                // The two AddDocument jobs can arrive in either order. Sorting on the Id
                // comparison puts the type 1 file first (false) and the two-file drawing second
                // (true).
                var models = jobs.Skip(1).Select(ModelOf).OrderBy(m => m.ObjectId == withFiles.Id).ToList();
                Assert.Equal(new[] { file.Id, withFiles.Id }, models.Select(m => m.ObjectId));
                Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(models[0].FilePath));
                Assert.Equal(withFiles.ActualFileSnapshot.Files[1].Id + ".dwfx", Path.GetFileName(models[1].FilePath));
                Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(models[1].FilePath));
                models.ForEach(m => File.Delete(m.FilePath));
            }
        }
    }
}
