/*
 * Starts the whole server once for the test class and drives it from outside. It reaches the
 * dashboard over HTTP, and the admin named pipe either through the console's command dispatcher or
 * with raw pipe clients. The pipe answers one client and then listens anew, so every exchange
 * first waits for it. Connect commands reach the licence step and are refused; the tests check the
 * answer and the state left behind.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using DraftRecognizer.Common;
using DraftSearch.Console;
using DraftSearch.Console.Pipe;
using DraftSearch.Server.Pipe;
using Microsoft.AspNetCore.Hosting;
using Xunit;

namespace DraftSearch.Tests
{
    /// <summary>
    /// The server as `--console` starts it: the web host with the dashboard, the job server and
    /// the admin pipe.
    /// </summary>
    public class ServerHostFixture : IDisposable
    {
        public ServerHostFixture()
        {
            // The class fixture builds and starts the host once, with the arguments of a console
            // run, and disposes of it after the class's last test.
            Host = HostBuilderBase.CreateHost<Startup>(new[] { "--console" });
            Host.Start();
        }

        public IWebHost Host { get; }

        public void Dispose()
        {
            Host.Dispose();
        }
    }

    public class ServerHostTests : IClassFixture<ServerHostFixture>
    {
        /// <summary>
        /// The server closes the pipe just after it answers, then listens anew. Off Windows a client
        /// that connects in between is reset, which the one-shot client, a new process each time,
        /// never meets; commands sent back to back from one test process wait for the new pipe.
        /// </summary>
        private static void WaitForThePipeToListenAgain() => Thread.Sleep(200);

        private static string Run(RecordingOutput output, params string[] args)
        {
            WaitForThePipeToListenAgain();
            var serviceController = new ServiceControllerFactory().GetServiceController("PilotDraftSearchServer");
            using (var controller = new CommandsController("DraftSearch", new CommandSender(output), output, serviceController))
            {
                controller.RegisterCommands();
                // InvokeCommand returns false for unknown or missing commands, so each call here
                // must name a registered one.
                Assert.True(controller.InvokeCommand(args));
            }
            return output.Text;
        }

        private static string Run(params string[] args) => Run(new RecordingOutput(), args);

        private static string SendToServer(string commandName)
        {
            WaitForThePipeToListenAgain();
            var output = new RecordingOutput();
            // Sends the command straight to the pipe without the dispatcher, and returns what the
            // sender writes of the answer.
            new CommandSender(output).SendToServer(new PipeCommand { CommandName = commandName });
            return output.Text;
        }

        [Fact]
        public async Task TheDashboardAnswersAtStatus()
        {
            using (var http = new HttpClient())
            {
                var response = await http.GetAsync("http://localhost:5000/status");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }
        }

        [Fact]
        public void VersionIsAnsweredByTheServerOverThePipe()
        {
            Assert.StartsWith("Pilot-DraftSearch-Server version is: ", Run("--version"));
        }

        [Fact]
        public void TextThatIsNotACommandOrAClientThatLeavesEarlyLeavesThePipeListening()
        {
            WaitForThePipeToListenAgain();
            using (var pipe = new NamedPipeClientStream(".", PipeName.PIPE_NAME, PipeDirection.InOut))
            {
                pipe.Connect(1000);
                var stream = new StreamString(pipe);
                stream.SendCommand("not a command");
                // Text the server cannot parse is answered with an error text rather than ending
                // the pipe.
                Assert.Contains("Unexpected character", stream.ReadAnswer());
            }
            WaitForThePipeToListenAgain();
            using (var pipe = new NamedPipeClientStream(".", PipeName.PIPE_NAME, PipeDirection.InOut))
            {
                pipe.Connect(1000);
                // This client sends a valid command and closes without reading the answer.
                new StreamString(pipe).SendCommand("{\"CommandName\":\"--version\"}");
            }
            WaitForThePipeToListenAgain();
            using (var pipe = new NamedPipeClientStream(".", PipeName.PIPE_NAME, PipeDirection.InOut))
                pipe.Connect(1000);
            Assert.StartsWith("Pilot-DraftSearch-Server version is: ", Run("--version"));
        }

        [Fact]
        public void ConnectWithCredentialsIsRefusedByTheLicenceStepAndLeavesNoConnection()
        {
            // The braces are stripped as the help writes the url: "{database url}".
            var answer = Run("--connect", "{http://localhost:5545}", "admin", "secret");

            // The licence step refused the connection, and the status requested afterwards shows
            // that no connection was kept.
            Assert.Contains("could not connect to http://localhost:5545: The licence server refused licence code 111", answer);
            var status = SendToServer("--status");
            Assert.Contains("Status: Disconnected", status);
            Assert.Contains("Connection: No connection", status);
        }

        [Fact]
        public void ConnectWithAUrlOnlyPromptsForLoginAndPassword()
        {
            var output = new RecordingOutput();
            output.Lines.Enqueue("admin");
            // The login is read as a line, the password key by key: p, x, Backspace, w, then
            // Enter.
            foreach (var key in new[] { 'p', 'x', '\b', 'w', '\r' })
            {
                var consoleKey = key == '\b' ? ConsoleKey.Backspace : key == '\r' ? ConsoleKey.Enter : ConsoleKey.A;
                output.Keys.Enqueue(new ConsoleKeyInfo(key, consoleKey, false, false, false));
            }

            var answer = Run(output, "--connect", "http://localhost:5545");

            // Each password key echoes a star and Backspace erases one with "\b \b". So p, x,
            // Backspace, w echo two stars, the erase, then one star.
            Assert.StartsWith("login: password: **\b \b*", answer);
            Assert.Contains("The licence server refused licence code 111", answer);
        }

        [Fact]
        public void ConnectWithoutArgumentsUsesTheSavedSettings()
        {
            // With no arguments and no saved settings, the command only reports that settings are
            // missing.
            Assert.Contains("no saved connection settings", Run("--connect"));
        }

        [Fact]
        public void IndexIsStarted()
        {
            Assert.StartsWith("Index started", Run("--index"));
        }
    }
}
