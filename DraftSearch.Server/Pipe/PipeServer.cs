/*
 * Runs the admin command pipe: one server instance waits for a client, reads a single JSON
 * command, checks that the connected user is an administrator and hands the command to the
 * controller. The controller's reply goes through SendToAdminClient, which, under a lock, writes
 * the reply, closes the pipe and starts a fresh instance. Each connection therefore carries one
 * command and one answer. StartAsync with a listener must come first, because the connection
 * callback calls that listener.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using DraftRecognizer.Common;
using log4net;
using Newtonsoft.Json;

namespace DraftSearch.Server.Pipe;

internal class PipeServer : IPipeServer
{
    private static readonly ILog Logger = LogManager.GetLogger(typeof(PipeServer));
    private readonly PipeStreamSecurity _pipeStreamSecurity = new PipeStreamSecurity();
    private readonly object _threadLock = new object();
    private IPipeCommandController _listener;
    /// <summary>
    /// True from a client's connection until its reply is sent; a reply sent at any other time is
    /// not written.
    /// </summary>
    private bool _isWaitingResponse;
    private StreamString _pipeStream;
    private NamedPipeServerStream _pipe;

    public Task StartAsync(IPipeCommandController listener)
    {
        _listener = listener;
        return StartAsync();
    }

    public void SendToAdminClient(string message)
    {
        lock (_threadLock)
        {
            if (_isWaitingResponse && _pipeStream != null)
            {
                try
                {
                    _pipeStream.SendCommand(message);
                    Logger.InfoFormat("Pipe send message");
                }
                catch (IOException ex)
                {
                    // The admin client left before its answer; the pipe is still closed and
                    // listens anew below.
                    Logger.Error("Pipe send message failed", ex);
                }
            }
            _isWaitingResponse = false;

            // The pipe allows one instance, so the old one is closed before StartAsync creates the
            // next under the same name.
            _pipe?.Close();
            _pipe = null;
            Logger.InfoFormat("Pipe server closed");
            StartAsync();
        }
    }

    public void Dispose()
    {
        _pipe?.Dispose();
    }

    private Task StartAsync()
    {
        return Task.Factory.StartNew(() =>
        {
            Logger.InfoFormat("Pipe server start");
            _pipe = CreatePipeServer();
            Logger.InfoFormat("Pipe server wait connection");
            // The pipe itself is the async state, so the callback handles the instance it was
            // started on.
            _pipe.BeginWaitForConnection(WaitForConnectionCallBack, _pipe);
        });
    }

    private async void WaitForConnectionCallBack(IAsyncResult iar)
    {
        var pipeServer = (NamedPipeServerStream) iar.AsyncState;
        if (pipeServer != null)
        {
            _isWaitingResponse = true;
            if (!pipeServer.IsConnected) return;
            _pipeStream = new StreamString(pipeServer);
            PipeCommand command;
            try
            {
                // The command is read before the permission check, and it runs only if the
                // impersonated user passes the admin check; text that is not a command, or a
                // client that leaves before sending one, is answered like a refused check.
                var stringData = _pipeStream.ReadAnswer();
                _pipeStreamSecurity.CheckPermissions(pipeServer.GetImpersonationUserName());
                command = JsonConvert.DeserializeObject<PipeCommand>(stringData);
            }
            catch (Exception ex)
            {
                // Replying here also closes and reopens the pipe, so a refused or broken request
                // does not block the next client.
                SendToAdminClient(ex.Message);
                return;
            }

            await _listener.ProcessCommand(command);
            pipeServer.EndWaitForConnection(iar);
        }
    }

    private NamedPipeServerStream CreatePipeServer()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var authenticatedUsersAllowedPipeSecurity = new PipeSecurity();
            // The rule grants the Everyone SID read and write, so any local user can connect and
            // only the admin check decides whether a command runs.
            authenticatedUsersAllowedPipeSecurity.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return NamedPipeServerStreamAcl.Create(PipeName.PIPE_NAME, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096,
                4096, authenticatedUsersAllowedPipeSecurity,HandleInheritability.None, default);
        }

        // Off Windows, the pipe is created without an access list.
        return new NamedPipeServerStream(PipeName.PIPE_NAME, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);
    }
}
