/*
 * Entry point: takes the executable name without extension as the app name, configures log4net
 * from App.Config.xml resolved against the current working directory, registers the commands and
 * runs the one named by the first argument. When nothing matches, including when no arguments are
 * given, it prints a hint pointing to the help switches.
 */
using System;
using System.IO;
using DraftRecognizer.Common;
using DraftRecognizer.Console.Commands;
using log4net.Config;

namespace DraftRecognizer.Console
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            string appName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            RecognizerCommandsController commandsController = new RecognizerCommandsController(appName, new ConsoleOutput());
            XmlConfigurator.Configure(new FileInfo("App.Config.xml"));
            commandsController.RegisterCommands();
            if (!commandsController.InvokeCommand(args))
            {
                System.Console.WriteLine("Type '" + appName + " --help, -h, -?' for help.");
                System.Console.WriteLine();
            }
        }

        /// <summary>
        /// Passes each call straight to System.Console.
        /// </summary>
        private class ConsoleOutput : IOutput
        {
            public void WriteLine(string message = null)
            {
                System.Console.WriteLine(message);
            }

            public void Write(string message = null)
            {
                System.Console.Write(message);
            }

            public string ReadLine()
            {
                return System.Console.ReadLine();
            }

            public ConsoleKeyInfo ReadKey(bool intercept)
            {
                return System.Console.ReadKey(intercept);
            }
        }
    }
}
