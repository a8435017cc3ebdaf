/*
 * Builds the admin pipe stack from a connection client, a license code and a search server, with
 * one PipeServer shared by the controller and this service. StartAsync begins listening and
 * Dispose releases the pipe.
 */
using System;
using System.Threading.Tasks;
using Pilot.Connection;

namespace DraftSearch.Server.Pipe;

public class PipeService : IDisposable
{
    private readonly IPipeServer _pipeServer;
    private readonly IPipeCommandController _pipeCommandController;


    public PipeService(Client client, int licenseCode, ITextSearchServer textSearchServer)
    {
        var commandsProcessor = new PipeCommandsProcessor(client, licenseCode, textSearchServer);
        _pipeServer = new PipeServer();
        _pipeCommandController = new PipeCommandController(commandsProcessor, _pipeServer);
    }

    public Task StartAsync()
    {
        return _pipeServer.StartAsync(_pipeCommandController);
    }

    public void Dispose()
    {
        _pipeServer.Dispose();
    }
}
