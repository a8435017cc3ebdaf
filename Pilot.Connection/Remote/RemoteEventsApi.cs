/*
 * Sends rule subscriptions to the server and passes each rule-matched change notice to the one
 * listener set by SetEventsListener; notices that arrive before a listener is set are dropped.
 */
using System;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;

namespace Pilot.Connection.Remote
{
    /// <summary>
    /// Sends the events calls to the server and passes its rule-matched change notices to the
    /// listener.
    /// </summary>
    public class RemoteEventsApi : IRemoteEventsApi
    {
        private readonly IEventsApi _eventsApi;
        private IRemoteEventsListener _listener;

        public RemoteEventsApi(ServerConnection connection)
        {
            _eventsApi = connection.GetEventsApi(this);
        }

        public void SetEventsListener(IRemoteEventsListener remoteEventsListener)
        {
            _listener = remoteEventsListener;
        }

        public void SubscribeRules(DRule[] rules)
        {
            // Each call replaces the server's whole rule set, so the array must hold every rule
            // wanted.
            _eventsApi.SubscribeRules(rules);
        }

        public void NotifyRuleChanges(Guid ruleId, DChangesetData data)
        {
            _listener?.NotifyChange(ruleId, data);
        }
    }
}
