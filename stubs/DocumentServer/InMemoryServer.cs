// Stand-in for the document server itself: one in-memory database per URL, holding what a test
// puts in (metadata types, objects, file bodies) and answering the connected clients from it. Not
// the server's own code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;

namespace Ascon.Pilot.Server.Api
{
    public class InMemoryServer
    {
        private static readonly ConcurrentDictionary<string, InMemoryServer> Servers =
            new ConcurrentDictionary<string, InMemoryServer>();

        private static readonly Regex TypeIdClause = new Regex(@"DObject\\\.TypeId:\(([^)]*)\)");

        private readonly object _lock = new object();
        private readonly List<ServerConnection> _connections = new List<ServerConnection>();
        private readonly List<MType> _types = new List<MType>();
        private readonly Dictionary<Guid, DObject> _objects = new Dictionary<Guid, DObject>();
        private readonly Dictionary<Guid, byte[]> _files = new Dictionary<Guid, byte[]>();
        private readonly Dictionary<string, ServerConnection> _commands = new Dictionary<string, ServerConnection>();
        private readonly Dictionary<Guid, KeyValuePair<ServerCommandResult, byte[]>> _commandResults =
            new Dictionary<Guid, KeyValuePair<ServerCommandResult, byte[]>>();

        /// <summary>
        /// The server for a URL, made empty on first use. A malformed URL throws UriFormatException.
        /// </summary>
        public static InMemoryServer At(string url)
        {
            return Servers.GetOrAdd(new Uri(url).AbsoluteUri, _ => new InMemoryServer());
        }

        public Guid DatabaseId { get; set; } = Guid.NewGuid();
        public long MetadataVersion { get; private set; } = 1;

        public void AddType(int id, string name, bool hasFiles)
        {
            lock (_lock)
            {
                _types.Add(new MType { Id = id, Name = name, HasFiles = hasFiles });
                MetadataVersion++;
            }
            foreach (var connection in Connections())
                connection.ServerCallback?.NotifyMetadataChanged(MetadataVersion);
        }

        /// <summary>
        /// Stores an object with the bodies of its files, given in the order of its file list.
        /// </summary>
        public void AddObject(DObject obj, params byte[][] fileBodies)
        {
            Store(obj, fileBodies);
            Notify(ChangeType.Added, obj);
        }

        public void UpdateObject(DObject obj, params byte[][] fileBodies)
        {
            Store(obj, fileBodies);
            Notify(ChangeType.Updated, obj);
        }

        public void DeleteObject(Guid id)
        {
            DObject obj;
            lock (_lock)
            {
                if (!_objects.Remove(id, out obj))
                    return;
            }
            Notify(ChangeType.Deleted, obj);
        }

        /// <summary>
        /// Sends a command request to the client that registered the name, as a client of the
        /// server would.
        /// </summary>
        public Task InvokeCommand(string commandName, Guid requestId, byte[] data)
        {
            ServerConnection connection;
            lock (_lock)
            {
                if (!_commands.TryGetValue(commandName, out connection))
                    throw new InvalidOperationException($"No client has registered the command {commandName}.");
            }
            return connection.CommandsCallback.InvokeCommand(commandName, requestId, data);
        }

        /// <summary>
        /// What the client published for a request, if it has.
        /// </summary>
        public bool TryGetCommandResult(Guid requestId, out ServerCommandResult result, out byte[] data)
        {
            lock (_lock)
            {
                var found = _commandResults.TryGetValue(requestId, out var published);
                result = published.Key;
                data = published.Value;
                return found;
            }
        }

        internal void Attach(ServerConnection connection)
        {
            lock (_lock)
                _connections.Add(connection);
        }

        internal void Detach(ServerConnection connection)
        {
            lock (_lock)
            {
                _connections.Remove(connection);
                foreach (var name in _commands.Where(c => c.Value == connection).Select(c => c.Key).ToList())
                    _commands.Remove(name);
            }
        }

        internal DDatabaseInfo OpenDatabase()
        {
            return new DDatabaseInfo { DatabaseId = DatabaseId, MetadataVersion = MetadataVersion };
        }

        internal INMetadata GetMetadata()
        {
            lock (_lock)
                return new DMetadata(_types.ToList());
        }

        internal DObject[] GetObjects(Guid[] ids)
        {
            lock (_lock)
                return ids.Where(_objects.ContainsKey).Select(id => _objects[id]).ToArray();
        }

        internal byte[] GetFile(Guid fileId)
        {
            lock (_lock)
            {
                if (!_files.TryGetValue(fileId, out var body))
                    throw new FileNotFoundException($"No file {fileId} in the archive.");
                return body;
            }
        }

        /// <summary>
        /// Answers with the objects whose type id the request's DObject\.TypeId:(…) clause names;
        /// "&amp;#32;" in the clause is an escaped space.
        /// </summary>
        internal DSearchResult Search(DSearchDefinition definition)
        {
            var result = new DSearchResult { SearchDefinitionId = definition.Id };
            var clause = TypeIdClause.Match(definition.Request.SearchString ?? string.Empty);
            var typeIds = WebUtility.HtmlDecode(clause.Groups[1].Value)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(term => int.TryParse(term, out var id) ? id : (int?) null)
                .Where(id => id.HasValue)
                .ToHashSet();
            lock (_lock)
                result.Found.AddRange(_objects.Values.Where(o => typeIds.Contains(o.TypeId)).Select(o => o.Id));
            return result;
        }

        internal void RegisterCommand(string commandName, ServerConnection connection)
        {
            lock (_lock)
                _commands[commandName] = connection;
        }

        internal void PublishCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
        {
            lock (_lock)
                _commandResults[requestId] = new KeyValuePair<ServerCommandResult, byte[]>(result, data);
        }

        private void Store(DObject obj, byte[][] fileBodies)
        {
            lock (_lock)
            {
                _objects[obj.Id] = obj;
                for (var i = 0; i < fileBodies.Length; i++)
                    _files[obj.ActualFileSnapshot.Files[i].Id] = fileBodies[i];
            }
        }

        /// <summary>
        /// Sends the change to every connection: a change set notice, then one change notice for
        /// each of its rules whose change type and file extension fit the object.
        /// </summary>
        private void Notify(ChangeType changeType, DObject obj)
        {
            var data = new DChangesetData();
            data.Changes.Add(new DChange { New = obj });
            foreach (var connection in Connections())
            {
                connection.ServerCallback?.NotifyChangeset(new DChangeset());
                foreach (var rule in connection.Rules.Where(r => r.ChangeType == changeType && HasFile(obj, r.FileExtension)))
                    connection.EventsCallback?.NotifyRuleChanges(rule.Id, data);
            }
        }

        private static bool HasFile(DObject obj, string extension)
        {
            return obj.ActualFileSnapshot.Files.Any(f =>
                string.Equals(Path.GetExtension(f.Name), extension, StringComparison.OrdinalIgnoreCase));
        }

        private List<ServerConnection> Connections()
        {
            lock (_lock)
                return _connections.ToList();
        }
    }
}
