/*
 * Carries out admin commands against the server connection client and the search server, turning
 * the client's event-based connect into a task.
 */
using System;
using System.Security;
using System.Threading.Tasks;
using Ascon.Pilot.Server.Api;
using Pilot.Connection;

namespace DraftSearch.Server.Pipe;

internal class PipeCommandsProcessor : IPipeCommandsProcessor
{
    private readonly Client _client;
    private readonly int _licenseCode;
    private readonly ITextSearchServer _searchServer;

    public PipeCommandsProcessor(Client client, int licenseCode, ITextSearchServer searchServer)
    {
        _client = client;
        _licenseCode = licenseCode;
        _searchServer = searchServer;
    }

    public Task<string> ConnectAsync()
    {
        var tcs = new TaskCompletionSource<string>();
        // Subscribing before Connect means a message raised during the call is still caught. The
        // handler unsubscribes on the first message, so a later message cannot call SetResult on a
        // finished task, which would throw.
        void OnConnectionStateMessage(object? sender, string s)
        {
            _client.ConnectionStateMessage -= OnConnectionStateMessage;
            tcs.SetResult(s);
        }

        _client.ConnectionStateMessage += OnConnectionStateMessage;
        _client.Connect(_licenseCode);
        return tcs.Task;
    }

    public Task<string> ConnectAsync(string url, string login, SecureString secureString)
    {
        var tcs = new TaskCompletionSource<string>();
        void OnConnectionStateMessage(object? sender, string s)
        {
            _client.ConnectionStateMessage -= OnConnectionStateMessage;
            tcs.SetResult(s);
        }

        _client.ConnectionStateMessage += OnConnectionStateMessage;
        _client.Connect(url, login, secureString, _licenseCode);
        return tcs.Task;
    }

    public ConnectionCredentials? GetConnectionCredentials()
    {
        return _client.GetConnectionCredentials;
    }

    public string GetStatus()
    {
        return _client.GetStatus();
    }

    public Task DoBackupAsync(string backupFilePath)
    {
        // Thrown directly rather than inside a returned task, so the caller sees it at the call
        // itself.
        throw new NotSupportedException("Backup is not supported.");
    }

    public Task IndexAsync()
    {
        // Runs the indexing on the thread pool; the returned task completes when the task from
        // IndexDatabaseAsync does.
        return Task.Run(() => _searchServer.IndexDatabaseAsync());
    }
}
