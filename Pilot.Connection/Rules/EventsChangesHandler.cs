/*
 * Links the rules manager, the server's events API and the change processor. StartListen registers
 * this object as the events listener and subscribes every rule known at that moment. Each later
 * notice is matched to its rule by id, and every change in it goes to the processor with that
 * rule's change type.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ascon.Pilot.DataClasses;
using Pilot.Connection.Remote;

namespace Pilot.Connection.Rules
{
    /// <summary>
    /// Sends the rules to the server and hands each change of a rule-matched change set to the
    /// change processor with the rule's change type. Failures are logged, not thrown.
    /// </summary>
    public class EventsChangesHandler : IEventsChangesHandler
    {
        private readonly IRemoteEventsApi _eventsApi;
        private readonly IRulesManager _rulesManager;
        private readonly IConnectionLogger _logger;
        private readonly IChangeProcessor _changeProcessor;
        private readonly bool _waitForProcessing;

        /// <param name="waitForProcessing">Whether NotifyChange waits for each change's processing.</param>
        public EventsChangesHandler(IRemoteEventsApi eventsApi, IRulesManager rulesManager, IConnectionLogger logger,
            IChangeProcessor changeProcessor, bool waitForProcessing)
        {
            _eventsApi = eventsApi;
            _rulesManager = rulesManager;
            _logger = logger;
            _changeProcessor = changeProcessor;
            _waitForProcessing = waitForProcessing;
        }

        public void StartListen()
        {
            // The listener is set before subscribing so that notices sent right after the
            // subscription are not dropped.
            _eventsApi.SetEventsListener(this);
            // Rules created after this call reach the server only when StartListen runs again.
            _eventsApi.SubscribeRules(_rulesManager.GetRules().ToArray());
        }

        public void NotifyChange(Guid ruleId, DChangesetData data)
        {
            var rule = _rulesManager.GetRule(ruleId);
            if (rule == null)
            {
                _logger.Info($"Change notice for unknown rule {ruleId} ignored");
                return;
            }

            foreach (var change in data.Changes)
            {
                var processing = Process(rule.ChangeType, change);
                // With waiting, changes run one at a time in list order and block the notifying
                // thread; without it, their processing may overlap.
                if (_waitForProcessing)
                    processing.Wait();
            }
        }

        private async Task Process(ChangeType changeType, DChange change)
        {
            try
            {
                await _changeProcessor.Process(changeType, change);
            }
            catch (Exception ex)
            {
                // Because every exception is caught here, the task never faults, so the Wait above
                // does not throw for processor failures.
                _logger.Error(ex);
            }
        }
    }
}
