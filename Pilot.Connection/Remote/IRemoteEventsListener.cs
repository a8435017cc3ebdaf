/*
 * Receives changeset data tagged with the id of a rule.
 */
using System;
using Ascon.Pilot.DataClasses;

namespace Pilot.Connection.Remote
{
    public interface IRemoteEventsListener
    {
        void NotifyChange(Guid ruleId, DChangesetData data);
    }
}
