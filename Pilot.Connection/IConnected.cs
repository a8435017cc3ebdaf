using Pilot.Connection.Remote;

namespace Pilot.Connection
{
    /// <summary>
    /// интерфейс для объектов, которые должны повторно заработать после переподключения
    /// например <see cref="RulesManager"/> или <see cref="EventsChangesHandler"/>
    /// </summary>
    public interface IConnected
    {
        /// <summary>
        /// Called after each reconnect with the new remote API, because registrations made on the
        /// previous connection are forgotten.
        /// </summary>
        void OnConnected(IRemoteApi remoteApi);
    }
}
