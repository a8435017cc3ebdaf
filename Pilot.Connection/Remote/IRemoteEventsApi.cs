/*
 * Joins the server events API and its callback contract, adding a way to attach an events
 * listener.
 */
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;

namespace Pilot.Connection.Remote
{
    public interface IRemoteEventsApi : IEventsApi, IEventsCallback
    {
        void SetEventsListener(IRemoteEventsListener remoteEventsListener);
    }
}
