/*
 * Owns the set of analytics events for a session and drives their lifecycle.
 * InitializeAnalyticsFromSave reads the saved session id, advances and saves the stored id, then
 * builds a fixed list of events and initializes every one. It activates them only when the save
 * records consent. ActivateAnalyticsEvents and DeactivateAnalyticsEvent then switch every built
 * event on or off, and OnDestroy disposes them. The list is null until InitializeAnalyticsFromSave
 * runs, so the toggle methods need that call first.
 */
using Drasario.Common;
using Drasario.GCU3.Game.Save;
using System.Collections.Generic;

namespace Drasario.GCU3.Analytics
{
    public sealed class AnalyticsEventManager : IGenericManager<AnalyticsEventManager>
    {
        private List<IBaseAnalyticsEvent> _analyticsEvents = null;
        /// <summary>
        /// Stays empty until a save is loaded, then holds the current session's id as text.
        /// </summary>
        private string _sessionId = string.Empty;

        public string SessionId => _sessionId;

        protected override void OnDestroy()
        {
            if (_analyticsEvents != null)
            {
                foreach (var item in _analyticsEvents)
                {
                    item.Dispose();
                }
                _analyticsEvents.Clear();
                _analyticsEvents = null;
            }

            base.OnDestroy();
        }

        public async void InitializeAnalyticsFromSave(GCU3AnalyticsSaveModule saveModule)
        {
            _analyticsEvents = new List<IBaseAnalyticsEvent>();

            // The id read here belongs to the current session. SetNextSessionId then advances the
            // stored value, and the save is written before any event is built, so the next launch
            // reports a different id.
            _sessionId = saveModule.AnalyticsSaveData.SessionId.ToString();
            saveModule.AnalyticsSaveData.SetNextSessionId();
            await saveModule.TrySave();

            BuildAnalyticsEvents();
            InitializeAnalyticsEvents();
            if (saveModule.AnalyticsSaveData.ConsentToAnalytics)
            {
                ActivateAnalyticsEvents();
            }
        }

        public void ActivateAnalyticsEvents()
        {
            foreach (var analyticsEvent in _analyticsEvents)
            {
                analyticsEvent.Activate();
            }
        }

        public void DeactivateAnalyticsEvent()
        {
            foreach (var analyticsEvent in _analyticsEvents)
            {
                analyticsEvent.Deactivate();
            }
        }

        private void InitializeAnalyticsEvents()
        {
            foreach (var analyticsEvent in _analyticsEvents)
            {
                analyticsEvent.Initialize();
            }
        }

        private void BuildAnalyticsEvents()
        {         
            _analyticsEvents.Clear();

            _analyticsEvents.Add(new BuyItemAnalyticsEvent());
            _analyticsEvents.Add(new GameEndAnalyticsEvent());
            _analyticsEvents.Add(new GameStartAnalyticsEvent());
            _analyticsEvents.Add(new RaceEndAnalyticsEvent());
            _analyticsEvents.Add(new RaceStartAnalyticsEvent());
        }
    }
}
