/*
 * Maps command-line arguments to handlers that index, delete, search or clear a named database's
 * draft data. RegisterCommands must run before InvokeCommand, or every lookup fails. InvokeCommand
 * strips wrapping brackets from the arguments after the command name and passes the whole array,
 * name included, so handlers read their values from index 1. Recognize and delete run on a joined
 * STA thread, and search answers one JSON request over a named pipe.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using DraftRecognizer.Common;
using Newtonsoft.Json;
using System.Threading;

namespace DraftRecognizer.Console.Commands
{
    internal class RecognizerCommandsController
    {
        private readonly string _appName;
        private readonly IOutput _output;
        private readonly List<CommandParams> _commands = new List<CommandParams>();

        public RecognizerCommandsController(string appName, IOutput output)
        {
            _appName = appName;
            _output = output;
        }

        /// <summary>
        /// Calling this twice adds every command again; lookups still find the first copy, but help
        /// lists both.
        /// </summary>
        internal void RegisterCommands()
        {
            _commands.Add(new CommandParams
            {
                Names = { "-h", "-?", "--help" },
                Description = "Show help.",
                Function = PrintHelpCommand
            });

            _commands.Add(new CommandParams
            {
                Names = { CommandNames.RECOGNIZE_COMMAND_NAME },
                Description = "Add specified document to draft index",
                Function = RecognizeCommand,
                Params = { "database id", "object id", "xps file path" }
            });

            _commands.Add(new CommandParams
            {
                Names = { CommandNames.DELETE_COMMAND_NAME },
                Description = "Delete specified document to draft index",
                Function = DeleteCommand,
                Params = { "database id", "object id", "xps file path" }
            });

            _commands.Add(new CommandParams
            {
                Names = { CommandNames.SEARCH_COMMAND_NAME },
                Description = "Initialize pipe connection to process search request",
                Function = SearchCommand,
                Params = { "database id" }
            });

            _commands.Add(new CommandParams
            {
                Names = { CommandNames.CLEAR_INDEX_COMMAND_NAME },
                Description = "Clear draft index",
                Function = ClearIndex,
                Params = { "database id" }
            });
        }

        /// <summary>
        /// Deletes the provider's database directory and everything under it; only args[1] is read.
        /// </summary>
        private void ClearIndex(string[] args)
        {
            var databaseName = args[1];

            var directoryProvider = new RecognizerDirectoryProvider
            {
                DatabaseName = databaseName
            };

            var draftRecognizer = new DraftRecognizer(directoryProvider);
            draftRecognizer.ClearIndex();
        }

        private void SearchCommand(string[] args)
        {
            var databaseName = args[1];

            using NamedPipeClientStream client = new NamedPipeClientStream(".", CommandNames.RECOGNIZER_PIPE_NAME, PipeDirection.InOut);
            // Connects to the pipe on the local machine, waiting until a server is listening; the
            // client is disposed when the method returns.
            client.Connect();
            StreamString pipeStream = new StreamString(client);
            var json = pipeStream.ReadAnswer();
            DraftSearchRequest searchRequest = JsonConvert.DeserializeObject<DraftSearchRequest>(json);
            var directoryProvider = new RecognizerDirectoryProvider
            {
                DatabaseName = databaseName
            };
            Searcher searcher = new Searcher(directoryProvider);
            var result = searcher.ProcessSearch(searchRequest);
            // A null result, which ProcessSearch returns when the database connection fails, is
            // sent as the JSON text null.
            pipeStream.SendCommand(JsonConvert.SerializeObject(result));
        }

        private void DeleteCommand(string[] args)
        {
            // A missing argument throws IndexOutOfRangeException and a malformed GUID throws
            // FormatException, since InvokeCommand checks neither.
            var databaseName = args[1];
            var objectId = Guid.Parse(args[2]);

            var directoryProvider = new RecognizerDirectoryProvider
            {
                DatabaseName = databaseName
            };
            var draftRecognizer = new DraftRecognizer(directoryProvider);

            var thread = new Thread(() =>
            {
                draftRecognizer.Delete(objectId);
            });
            // The work runs on its own single-threaded-apartment thread, which WPF-based types
            // require, and Join makes the command return only once the work is done.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }

        private void RecognizeCommand(string[] args)
        {
            // Arguments are read as database, file path, then object GUID.
            var databaseName = args[1];
            var xpsFilePath = args[2];
            var objectId = Guid.Parse(args[3]);

            var directoryProvider = new RecognizerDirectoryProvider
            {
                DatabaseName = databaseName
            };

            var draftRecognizer = new DraftRecognizer(directoryProvider);

            var thread = new Thread(() =>
            {
                draftRecognizer.Recognize(xpsFilePath, objectId);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }

        private void PrintHelpCommand(string[] args)
        {
            _output.WriteLine(_appName + " command-line client.");
            _output.WriteLine();
            _output.WriteLine("Usage: " + _appName + " <command> [args]");
            _output.WriteLine("Available commands:");

            // Each line is the comma-joined names, the space-joined parameter labels, then " - "
            // and the description, e.g. -h,-?,--help - Show help.
            foreach (var cmd in _commands)
            {
                var sb = new StringBuilder();

                var names = String.Join(",", cmd.Names);
                sb.Append(names);

                var parameters = String.Join(" ", cmd.Params);
                // Skipping the space when there are no parameters avoids a double space before the
                // dash.
                if (!String.IsNullOrEmpty(parameters))
                    sb.Append(" ");
                sb.Append(parameters);

                sb.Append(" - ");
                sb.Append(cmd.Description);

                _output.WriteLine(sb.ToString());
            }

            _output.WriteLine();
        }

        internal bool InvokeCommand(string[] args)
        {
            // Returning false lets the caller print a usage hint; name matching is case-sensitive.
            if (args.GetLength(0) <= 0 || GetCommand(args[0]) == null)
            {
                return false;
            }

            var command = GetCommand(args[0]);
            if (command == null)
                return false;

            if (args.Length > 1)
            {
                for (var i = 1; i < args.Length; i++)
                {
                    // Rewrites the caller's array in place.
                    args[i] = RemoveExtraCharacter(args[i]);
                }
            }
            command.Function(args);

            return true;
        }
        /// <summary>
        /// When the first character is [ or {, the first and last characters are dropped whatever
        /// the last one is: [abc] becomes abc and {abc becomes ab. A lone [ makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string RemoveExtraCharacter(string arg)
        {
            if (String.IsNullOrEmpty(arg))
            {
                return arg;
            }

            if (arg[0] == '[' || arg[0] == '{')
            {
                return arg.Substring(1, arg.Length - 2);
            }

            return arg;
        }

        private CommandParams GetCommand(string commandName)
        {
            // The first registered command holding the exact alias wins; the result is null when
            // none match.
            return _commands.FirstOrDefault(c => c.Names.Contains(commandName));
        }
    }
}
