/*
 * Parses the arguments of the command-line client and sends each command to its handler.
 * RegisterCommands fills a list of command descriptions. InvokeCommand must run after it and looks
 * up the first argument among the aliases of every command. Each handler either controls the
 * operating-system service through IServiceController or forwards the typed command name to the
 * server through CommandSender, and all user interaction goes through IOutput. The help text is
 * built from the same list, so any command registered here also appears in help.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using DraftRecognizer.Common;

namespace DraftSearch.Console.Pipe
{
    internal class CommandsController : IDisposable
    {
        private readonly string _appName;
        private readonly CommandSender _commandSender;
        private readonly IOutput _output;
        private readonly IServiceController _serviceController;
        /// <summary>
        /// Searched in registration order, and the first command that lists an alias wins.
        /// </summary>
        private readonly List<CommandParams> _commands = new List<CommandParams>();

        public CommandsController(string appName, CommandSender commandSender, IOutput output, IServiceController serviceController)
        {
            _appName = appName;
            _commandSender = commandSender;
            _output = output;
            _serviceController = serviceController;
        }

        /// <summary>
        /// Must run before InvokeCommand, because with an empty list every lookup fails and
        /// InvokeCommand returns false.
        /// </summary>
        internal void RegisterCommands()
        {
            _commands.Add(new CommandParams
            {
                Names = { "-h", "-?", "--help" },
                Description = "Show help.",
                Function = PrintHelpCommand,
            });

            _commands.Add(new CommandParams
            {
                Names = { "-v", "--version" },
                Description = "Show Pilot-DraftSearch-Server version.",
                Function = PrintVersionCommand,
            });

            _commands.Add(new CommandParams
            {
                Names = { "-s", "--status" },
                Description = "Show Pilot-DraftSearch-Server status.",
                Function = PrintStatusCommand,
            });

            _commands.Add(
                new CommandParams
                {
                    Names = { "-1", "--start" },
                    Description = "Start Pilot-DraftSearch-Server service.",
                    Function = StartServiceCommand
                });

            _commands.Add(
                new CommandParams()
                {
                    Names = { "-0", "--stop" },
                    Description = "Stop Pilot-DraftSearch-Server service.",
                    Function = StopServiceCommand
                });

            _commands.Add(
                new CommandParams
                {
                    Names = { "-c", "--connect" },
                    Params = { "{database url}" },
                    Description = "Connect to the Pilot-Server with new parameters.",
                    Function = Connect
                });

            _commands.Add(
                new CommandParams
                {
                    Names = { "-i", "--index" },
                    Description = "Index database",
                    Function = Index
                });

            // Function stays null because Program.Main sends any argument list containing
            // --console or --service to the web host before this controller is created. These two
            // entries therefore only appear in help.
            _commands.Add(
                new CommandParams
                {
                    Names = { "--console" },
                    Description = $"Launch {_appName} as console",
                    Function = null
                });

            _commands.Add(
                new CommandParams
                {
                    Names = { "--service" },
                    Description = $"Launch {_appName} as service",
                    Function = null
                });
        }

        /// <summary>
        /// Returns false when there are no arguments or the first one names no command, so the
        /// caller can print a hint; otherwise it runs the handler and returns true.
        /// </summary>
        internal bool InvokeCommand(string[] args)
        {
            if (args.GetLength(0) <= 0 || GetCommand(args[0]) == null)
                return false;

            var commandInvoked = GetCommand(args[0]);
            if (commandInvoked == null)
                return false;

            // Arguments after the command name are unwrapped in place, so both the handler and the
            // caller's array see the stripped values.
            if (args.Length > 1)
            {
                for (var i = 1; i < args.Length; i++)
                    args[i] = RemoveExtraCharacter(args[i]);
            }
            commandInvoked.Function(args);

            return true;
        }

        /// <summary>
        /// Example: "{mydb}" becomes "mydb" and "[]" becomes empty. "{mydb]" stays as it is because
        /// its brackets do not match, and a lone "{" stays because its last character is not '}'.
        /// </summary>
        private static string RemoveExtraCharacter(string arg)
        {
            if (string.IsNullOrEmpty(arg))
                return arg;
            // Removes the first and last character when they are a matching pair of '[' and ']' or
            // '{' and '}'.
            if ((arg[0] == '[' && arg[arg.Length - 1] == ']') || (arg[0] == '{' && arg[arg.Length - 1] == '}'))
                return arg.Substring(1, arg.Length - 2);

            return arg;
        }


        private CommandParams GetCommand(string commandName)
        {
            // Matching is exact and case-sensitive, so "--Help" finds no command.
            return _commands.FirstOrDefault(c => c.Names.Contains(commandName));
        }

        private void PrintHelpCommand(string[] args)
        {
            _output.WriteLine($"{_appName} command-line client.");
            _output.WriteLine();
            _output.WriteLine($"Usage: {_appName} <command> [args]");
            _output.WriteLine("Available commands:");

            foreach (var command in _commands)
            {
                var sb = new StringBuilder();

                // Example line: "-c,--connect {database url} - Connect to the Pilot-Server with
                // new parameters."; a command without parameters gets no extra space, as in
                // "-h,-?,--help - Show help."
                var names = string.Join(",", command.Names);
                sb.Append(names);

                var commandParams = string.Join(" ", command.Params);
                if (!string.IsNullOrEmpty(commandParams))
                    sb.Append(" ");
                sb.Append(commandParams);

                sb.Append(" - ");
                sb.Append(command.Description);

                _output.WriteLine(sb.ToString());
            }

            _output.WriteLine();
        }

        /// <summary>
        /// The alias is sent exactly as typed, as the command name. With only the name, no url,
        /// login or password is added. With a url plus two more arguments, the credentials come
        /// from the arguments. With a url and fewer than two more, the user is prompted, so a lone
        /// login argument is ignored.
        /// </summary>
        private void Connect(string[] args)
        {
            var pipeCommand = new PipeCommand()
            {
                CommandName = args[0],
            };

            if (args.Length > 1)
            {
                var dbUrl = args[1];
                string login;
                string password;

                if (args.Length > 3)
                {
                    login = args[2];
                    password = args[3];
                }
                else
                {
                    _output.Write("login: ");
                    login = _output.ReadLine();
                    _output.Write("password: ");
                    // Read key by key, so the password is masked instead of echoed.
                    password = GetPassword();
                }
                
                pipeCommand.Args["url"] = dbUrl;
                pipeCommand.Args["login"] = login;
                pipeCommand.Args["password"] = password;
            }

            _commandSender.SendToServer(pipeCommand);
            _output.WriteLine();
        }

        private void StopServiceCommand(string[] args)
        {
            // Both Stopped and StopPending count as already stopped, so Stop is not called a
            // second time.
            if (_serviceController.GetServiceControllerStatus() == ServiceControllerStatus.Stopped || 
                    _serviceController.GetServiceControllerStatus() == ServiceControllerStatus.StopPending)
            {
                _output.WriteLine("PilotDraftSearchServer is already stopped");
                return;
            }

            _serviceController.Stop();
            // Blocks until the service reports Stopped, then prints the mapped status word.
            _serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
            _output.WriteLine("PilotDraftSearchServer service is " + _serviceController.GetStatus());
        }

        /// <summary>
        /// Arguments after the command name are passed to the service as start arguments; with
        /// none, the service starts without arguments.
        /// </summary>
        private void StartServiceCommand(string[] args)
        {
            if (_serviceController.GetServiceControllerStatus() == ServiceControllerStatus.Running ||
                    _serviceController.GetServiceControllerStatus() == ServiceControllerStatus.StartPending)
            {
                _output.WriteLine("PilotDraftSearchServer is already running");
                return;
            }

            if (args.Length == 1)
            {
                _serviceController.Start();
            }
            else
            {
                _serviceController.Start(args.Skip(1).ToArray());
            }

            _serviceController.WaitForStatus(ServiceControllerStatus.Running);
            // Passing null prints only the local service status and skips asking the server over
            // the pipe.
            PrintStatusCommand(null);
        }

        private void PrintStatusCommand(string[] args)
        {
            _output.WriteLine("PilotDraftSearchServer service is " + _serviceController.GetStatus());
            // args is null only when StartServiceCommand makes the call. When run as a command,
            // the typed alias is forwarded, so the server's own reply follows the local status.
            if (args != null)
            {
                var pipeCommand = new PipeCommand {CommandName = args[0]};
                _commandSender.SendToServer(pipeCommand);
            }
            _output.WriteLine();
        }

        private void PrintVersionCommand(string[] args)
        {
            // The server alone answers this; only the typed alias is sent, with no arguments.
            var pipeCommand = new PipeCommand { CommandName = args[0] };
            _commandSender.SendToServer(pipeCommand);
            _output.WriteLine();
        }

        private void Index(string[] args)
        {
            // Indexing also runs on the server; this client only forwards the alias and prints the
            // reply.
            var pipeCommand = new PipeCommand { CommandName = args[0] };
            _commandSender.SendToServer(pipeCommand);
            _output.WriteLine();
        }

        /// <summary>
        /// Reads keys without echo until Enter. Printable characters are added and shown as '*',
        /// and Backspace removes the last character. Other control keys, including Enter, are never
        /// stored.
        /// </summary>
        private string GetPassword()
        {
            var pass = "";
            do
            {
                var key = _output.ReadKey(true);
                if (!char.IsControl(key.KeyChar))
                {
                    pass += key.KeyChar;
                    _output.Write("*");
                }
                else
                {
                    // Backspace on an empty password does nothing, so text before the prompt is
                    // never erased.
                    if (key.Key == ConsoleKey.Backspace && pass.Length > 0)
                    {
                        pass = pass.Remove(pass.Length - 1, 1);
                        // Backspace, space, backspace: moves the cursor back, overwrites the
                        // asterisk and moves back again.
                        _output.Write("\b \b");
                    }
                }
                if (key.Key == ConsoleKey.Enter) break;
            }
            while (true);
            _output.WriteLine();
            return pass;
        }

        public void Dispose()
        {
        }
    }
}
