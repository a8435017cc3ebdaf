using System;
using Ascon.Pilot.Server.Api.Contracts;

namespace Pilot.Connection
{
    /// <summary>
    /// интерфейс для получения уведомлений от <see cref="Pilot.Connection.Remote.RemoteConnection"/>
    /// </summary>
    public interface IConnectionListener
    {
        /// <summary>
        /// Receives connection state notices from the remote connection.
        /// </summary>
        void Connected();

        /// <summary>
        /// The exception is optional, so a disconnect without an error can pass null.
        /// </summary>
        void Disconnected(Exception exception = null);

        void Faulted(Exception ex);
    }
}
