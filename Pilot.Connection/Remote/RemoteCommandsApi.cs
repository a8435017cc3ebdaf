/*
 * Connects local callbacks to server commands by name. RegisterCommand stores the callback and
 * then registers the name with the server. When the server calls InvokeCommand, the callback
 * stored under that name runs and is awaited, and any exception, including one for an unknown
 * name, publishes Failed for the request. RegisterCommandHandler builds such callbacks by
 * reflection from a handler's methods.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Tasks;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;

namespace Pilot.Connection.Remote
{
    /// <summary>
    /// Registers command names with the server and runs their callbacks when the server asks. A
    /// callback that throws is answered with Failed, so the requester always gets a result.
    /// </summary>
    public class RemoteCommandsApi : IRemoteCommandsApi, ICommandsCallback
    {
        private readonly ICommandsApi _commandsApi;
        private readonly ConcurrentDictionary<string, CommandRequestedDelegate> _callbacks =
            new ConcurrentDictionary<string, CommandRequestedDelegate>();

        public RemoteCommandsApi(ServerConnection connection)
        {
            _commandsApi = connection.GetCommandsApi(this);
        }

        public void RegisterCommand(string commandName, CommandRequestedDelegate callback)
        {
            // The local add comes first, so a duplicate name throws before the server is asked to
            // register it again.
            if (!_callbacks.TryAdd(commandName, callback))
                throw new InvalidOperationException($"The command {commandName} is already registered.");
            _commandsApi.RegisterCommand(commandName);
        }

        public void RegisterCommandHandler<T>(T handler)
        {
            var type = typeof(T);
            // Only public instance methods declared on T itself count; inherited ones and those of
            // a derived runtime type are ignored.
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                var parameters = method.GetParameters();
                // A method qualifies only if it takes exactly a Guid request id and a byte[]
                // payload; other methods are skipped without notice.
                if (parameters.Length != 2 || parameters[0].ParameterType != typeof(Guid) || parameters[1].ParameterType != typeof(byte[]))
                    continue;

                // For example, method Convert on type Handler in assembly Tools is registered as
                // Tools.Handler.Convert.
                var commandName = $"{type.Assembly.GetName().Name}.{type.Name}.{method.Name}";
                if (method.ReturnType == typeof(byte[]))
                {
                    RegisterCommand(commandName, (name, requestId, data) =>
                    {
                        var result = (byte[]) method.Invoke(handler, new object[] { requestId, data });
                        PublishCommandResults(requestId, result, ServerCommandResult.Success);
                        return Task.CompletedTask;
                    });
                }
                else if (method.ReturnType == typeof(Task))
                {
                    // A Task method must publish its own result; only an exception or a faulted
                    // task yields Failed. Methods returning any other type are skipped.
                    RegisterCommand(commandName, (name, requestId, data) => (Task) method.Invoke(handler, new object[] { requestId, data }));
                }
            }
        }

        public void PublishCommandResults(Guid request, byte[] data, ServerCommandResult commandResultEnum)
        {
            _commandsApi.PublishCommandResult(request, data, commandResultEnum);
        }

        public async Task InvokeCommand(string commandName, Guid requestId, byte[] data)
        {
            try
            {
                await _callbacks[commandName](commandName, requestId, data);
            }
            catch (Exception)
            {
                PublishCommandResults(requestId, null, ServerCommandResult.Failed);
            }
        }
    }
}
