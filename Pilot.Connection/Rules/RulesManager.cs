/*
 * Holds rules in a concurrent dictionary keyed by id, so CreateRule, GetRule and GetRules can run
 * on different threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Ascon.Pilot.DataClasses;

namespace Pilot.Connection.Rules
{
    /// <summary>
    /// Keeps the rules by id; creating a rule again under the same id replaces it.
    /// </summary>
    public class RulesManager : IRulesManager
    {
        private readonly ConcurrentDictionary<Guid, DRule> _rules = new ConcurrentDictionary<Guid, DRule>();

        public DRule CreateRule(Guid ruleId, ChangeType changeType, string fileExtension)
        {
            var rule = new DRule { Id = ruleId, ChangeType = changeType, FileExtension = fileExtension };
            _rules[ruleId] = rule;
            return rule;
        }

        public DRule GetRule(Guid ruleId)
        {
            // An unknown id gives null, which EventsChangesHandler logs and ignores.
            return _rules.TryGetValue(ruleId, out var rule) ? rule : null;
        }

        public IEnumerable<DRule> GetRules()
        {
            // ConcurrentDictionary.Values returns a snapshot taken at the call, in no fixed order.
            return _rules.Values;
        }
    }
}
