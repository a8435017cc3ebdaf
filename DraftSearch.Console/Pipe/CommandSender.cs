/*
 * Sends one command to the running server as JSON over a named pipe on the local machine and
 * prints the server's reply.
 */
using System;
using System.IO.Pipes;
using DraftRecognizer.Common;
using DraftSearch.Server.Pipe;
using Newtonsoft.Json;

namespace DraftSearch.Console.Pipe
{
    internal class CommandSender
    {
        private readonly IOutput _output;

        public CommandSender(IOutput output)
        {
            _output = output;
        }

        public void SendToServer(PipeCommand command, int timeOut = 1000)
        {
            try
            {
                var inputString = JsonConvert.SerializeObject(command);
                using var pipeClient = new NamedPipeClientStream(".", PipeName.PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Waits up to timeOut milliseconds, one second by default, for the server to
                // accept the connection; if it doesn't, a TimeoutException is thrown and caught
                // below.
                pipeClient.Connect(timeOut);
                var stringReadWriter = new StreamString(pipeClient);
                stringReadWriter.SendCommand(inputString);
                var result = stringReadWriter.ReadAnswer();
                _output.WriteLine(result);
            }
            catch (Exception exc)
            {
                // Every failure, including a server that is not running, is printed rather than
                // thrown, so the caller never sees an exception from this method.
                _output.WriteLine($"Error: [{exc.Source}] {exc.Message}");
            }
        }
    }
}
