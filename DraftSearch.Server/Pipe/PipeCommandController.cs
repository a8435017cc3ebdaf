/*
 * Dispatches admin commands received over the pipe and answers each one with a text message. The
 * pipe server deserializes a PipeCommand and awaits ProcessCommand. The switch maps the long and
 * short form of each name to a handler, which calls the command processor and then replies through
 * SendToAdminClient. The pipe server closes and reopens the pipe after every reply, so that reply
 * also ends the client's session. An exception thrown by a handler is answered with its message.
 */
using System;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Ascon.Pilot.Common.DataProtection;
using DraftRecognizer.Common;
using log4net;

namespace DraftSearch.Server.Pipe;

internal class PipeCommandController : IPipeCommandController, IDisposable
{
    private static readonly ILog Logger = LogManager.GetLogger(typeof(PipeCommandController));

    private readonly IPipeCommandsProcessor _pipeCommandsProcessor;
    private readonly IPipeServer _pipeServer;

    public PipeCommandController(IPipeCommandsProcessor pipeCommandsProcessor, IPipeServer pipeServer)
    {
        _pipeCommandsProcessor = pipeCommandsProcessor;
        _pipeServer = pipeServer;
    }

    public Task StartAsync()
    {
        // Passes itself so the pipe server can call ProcessCommand for each received command.
        return _pipeServer.StartAsync(this);
    }

    public async Task ProcessCommand(PipeCommand command)
    {
        Logger.InfoFormat("Pipe connection callback");
        try
        {
            switch (command.CommandName)
            {
                case PipeCommandNames.CONNECT_COMMAND:
                case PipeCommandNames.SHORT_CONNECT_COMMAND:
                    await RunConnectCommand(command);
                    break;
                case PipeCommandNames.BACKUP_COMMAND:
                case PipeCommandNames.SHORT_BACKUP_COMMAND:
                    RunBackupCommand(command);
                    break;
                case PipeCommandNames.INDEX_COMMAND:
                case PipeCommandNames.SHORT_INDEX_COMMAND:
                    RunIndexCommand(command);
                    break;
                case PipeCommandNames.VERSION_COMMAND:
                case PipeCommandNames.SHORT_VERSION_COMMAND:
                    RunVersionCommand(command);
                    break;
                case PipeCommandNames.STATUS_COMMAND:
                case PipeCommandNames.SHORT_STATUS_COMMAND:
                    RunStatusCommand(command);
                    break;
                default:
                    // Unknown names, including the console and service switches, still get a reply
                    // so the client is not left waiting.
                    _pipeServer.SendToAdminClient("No action on the command " + command.CommandName);
                    break;
            }
        }
        catch (Exception ex)
        {
            _pipeServer.SendToAdminClient(ex.Message);
        }
    }

    private void RunStatusCommand(PipeCommand command)
    {
        var statusBuilder = new StringBuilder();
        statusBuilder.AppendLine("Status: " + _pipeCommandsProcessor.GetStatus());
        // A null value means there is no connection. Otherwise only the url and login are listed,
        // so the password is never part of the status text.
        var credentials = _pipeCommandsProcessor.GetConnectionCredentials();
        if (credentials == null)
        {
            statusBuilder.AppendLine("Connection: No connection");
        }
        else
        {
            statusBuilder.AppendLine("Connection:");
            statusBuilder.AppendLine($"  url:  {credentials.ServerUrl}");
            statusBuilder.AppendLine($"  login:  {credentials.Username}");
        }

        _pipeServer.SendToAdminClient(statusBuilder.ToString());
    }

    private async Task RunConnectCommand(PipeCommand command)
    {
        string message;
        // With any arguments, url, login and password are read by key and the password is wrapped
        // in a SecureString. With none, the processor's parameterless overload connects. Either
        // way the reply is the first connection state message the client raises.
        if (command.Args.Count > 0)
        {
            var url = command.Args["url"];
            var login = command.Args["login"];
            var password = command.Args["password"];
            var securePassword = SecureStringEx.ConvertToSecureString(password);
            message = await _pipeCommandsProcessor.ConnectAsync(url, login, securePassword);
        }
        else
        {
            message = await _pipeCommandsProcessor.ConnectAsync();
        }

        _pipeServer.SendToAdminClient(message);
    }

    private void RunVersionCommand(PipeCommand command)
    {
        // Reports the version of the assembly that contains this code.
        var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
        _pipeServer.SendToAdminClient($"Pilot-DraftSearch-Server version is: {assemblyVersion}");
    }

    private void RunIndexCommand(PipeCommand command)
    {
        // The task is not awaited, so "Index started" is sent at once while indexing goes on in
        // the background.
        _pipeCommandsProcessor.IndexAsync();
        _pipeServer.SendToAdminClient("Index started");
    }

    private void RunBackupCommand(PipeCommand command)
    {
        // Without a destination argument, only an error reply goes out. With
        // PipeCommandsProcessor, DoBackupAsync throws NotSupportedException before returning a
        // task, so "Backup started" is skipped and ProcessCommand's catch sends that exception's
        // message.
        if (!command.Args.TryGetValue("destination", out var destination))
        {
            _pipeServer.SendToAdminClient("Destination folder is not specified");
        }
        else
        {
            _pipeCommandsProcessor.DoBackupAsync(destination);
            _pipeServer.SendToAdminClient("Backup started");
        }
    }

    public void Dispose()
    {
        _pipeServer?.Dispose();
    }
}
