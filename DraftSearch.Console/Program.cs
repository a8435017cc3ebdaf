/*
 * Chooses how the executable runs from its arguments. --service runs the web host as an
 * operating-system service, and --console or an attached debugger runs it in the foreground.
 * Anything else makes the process a command-line client that runs one command and exits.
 */
using Microsoft.AspNetCore.Hosting.WindowsServices;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using DraftRecognizer.Common;
using DraftSearch.Console.Pipe;
using Microsoft.AspNetCore.Hosting;

namespace DraftSearch.Console
{
    internal class Program
    {
        [SecurityCritical]
        static void Main(string[] args)
        {
            // This is checked anywhere in args, not just first, and before --console, so an
            // argument list containing both runs as a service.
            if (args.Contains("--service"))
            {
                HostBuilderBase.CreateHost<Startup>(args).RunAsService();
            }
            else if (args.Contains("--console") || Debugger.IsAttached)
            {
                HostBuilderBase.CreateHost<Startup>(args).Run();
            }
            else
                RunAsConsole(args);
        }

        private static void RunAsConsole(string[] args)
        {
            var appName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            var consoleOutput = new ConsoleOutput();
            var serviceControllerFactory = new ServiceControllerFactory();
            // On Windows this wraps the installed service of that name; on other platforms its
            // start, stop and status calls throw.
            var serviceController = serviceControllerFactory.GetServiceController(ServerFriendlyName.SERVICE_FRIENDLY_NAME);
            using (var commandsController = new CommandsController(appName, new CommandSender(consoleOutput), consoleOutput, serviceController))
            {
                commandsController.RegisterCommands();
                var commandInvoked = commandsController.InvokeCommand(args);
                // No arguments, or an unknown first argument, end here with a hint about help.
                if (!commandInvoked)
                {
                    System.Console.WriteLine( $"Type '{appName} --help, -h, -?' for help.");
                    System.Console.WriteLine();
                }
            }
        }
    }
}
