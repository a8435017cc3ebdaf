/*
 * Creates a rule under a given Guid for a change type and file extension, and looks rules up one
 * at a time or all together.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.DataClasses;

namespace Pilot.Connection.Rules
{
    public interface IRulesManager
    {
        DRule CreateRule(Guid ruleId, ChangeType changeType, string fileExtension);
        DRule GetRule(Guid ruleId);
        IEnumerable<DRule> GetRules();
    }
}
