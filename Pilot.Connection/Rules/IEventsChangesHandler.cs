/*
 * An events listener that also has a call to begin listening.
 */
using Pilot.Connection.Remote;

namespace Pilot.Connection.Rules
{
    public interface IEventsChangesHandler : IRemoteEventsListener
    {
        void StartListen();
    }
}
