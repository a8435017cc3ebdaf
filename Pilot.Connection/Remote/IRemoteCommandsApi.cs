using System;
using Ascon.Pilot.Server.Api.Contracts;

namespace Pilot.Connection.Remote
{
    /// <summary>
    /// Command handlers are forgotten on any general connection failure or disconnect, so they must
    /// be registered again after every reconnect, for example from OnConnected. A command name can
    /// be registered only once. Methods of a handler object must be either byte[] Name(Guid,
    /// byte[]) or Task Name(Guid, byte[]), and are registered as ModuleName.ObjectName.MethodName.
    /// Results are returned through PublishCommandResults with the request Guid received.
    /// </summary>
    public interface IRemoteCommandsApi
    {
        /// <summary>
        /// Зарегистрировать функцию, вызываемую при запросе команды <paramref name="commandName"/>
        /// Зарегистрировать функцию для одной команды можно только один раз
        /// При общем сбое связи или разрыве подключения все зарагистрированные функции будут забыты
        /// поэтому их необходимо регистрировать после каждого переподключения
        /// </summary>
        void RegisterCommand(string commandName, CommandRequestedDelegate callback);

        /// <summary>
        /// Зарегистрировать объект, содержащий методы, вызываемые как обработчики удаленных запросов команд
        /// Метод объекта может быть двух видов:
        /// синхронный:
        /// <code>byte[] MethodName(Guid, byte[])</code>
        /// асинхронный:
        /// <code>Task MethodName(Guid, byte[])</code>
        /// MethodName при регистрации будет автоматически преобразован в формат <code>ModuleName.ObjectName.MethodName</code>
        /// При общем сбое связи или разрыве подключения все зарагистрированные функции будут забыты
        /// поэтому их необходимо регистрировать после каждого переподключения
        /// Регистрировать функции обработчиков вызова команд должен время жизни Remote API
        /// </summary>
        void RegisterCommandHandler<T>(T handler);

        /// <summary>
        /// Опубликовать результат выполнения команды
        /// </summary>
        /// <param name="request">Guid запроса, полученный при выполнении команды</param>
        /// <param name="data">Буфер с результатами выполнения команды</param>
        /// <param name="commandResultEnum">Код результата выполнения команды</param>
        void PublishCommandResults(Guid request, byte[] data, ServerCommandResult commandResultEnum);
    }
}
