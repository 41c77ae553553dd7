/*
 * Creates the leaderboard store service, finds settings matching its SettingsType in the injected
 * database, and initializes the service with them. Process returns the ready service, or logs and
 * returns null when no service is created, no settings match, or Initialize throws. In the last
 * two cases the service is disposed before returning. Two kinds of reflection failure are rethrown
 * as StoreCreationException.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.StoreCommon;
using Drasario.Store.Leaderboard.Tags;

namespace Drasario.Store.Leaderboard
{
    public class LeaderboardServiceInitializer : IStoreServiceInitializer
    {
        private ILeaderboardSettingsDatabase _settingsDatabase;
        
        public LeaderboardServiceInitializer(ILeaderboardSettingsDatabase leaderboardSettingsDatabase)
        {
            _settingsDatabase = leaderboardSettingsDatabase;
        }

        /// <summary>
        /// Initialize a leaderboard service.
        /// </summary>
        public async Task<IStoreService> Process()
        {
            try
            {
                var service = ProxyActivator.Create<ILeaderboardStoreService>(typeof(ILeaderboardStoreService));
                if (service == null)
                {
                    IDrasarioLogger
                        .LogError<LeaderboardStoreTag.ServiceInitializerTag>(
                            "No Leaderboard service found.");
                    return null;
                }

                // Settings are looked up by the service's SettingsType; the database may also
                // return settings whose type is related to it through inheritance.
                if (_settingsDatabase.TryGetSettingsOfType(service.SettingsType, out var leaderboardSettings))
                {
                    try
                    {
                        // Any exception from Initialize is caught below, so a failing service
                        // falls through to Dispose and a null result instead of propagating.
                        await service.Initialize(leaderboardSettings);
                        return service;
                    }
                    catch (Exception e)
                    {
                        IDrasarioLogger.LogError<LeaderboardServiceTag>(
                            $"Initialization of {service.GetType().Name} failed. \n{e}");
                    }
                }
                else
                {
                    IDrasarioLogger.LogError<LeaderboardServiceTag>(
                        $"No settings of type {service.SettingsType.Name} found for {service.GetType().Name}.");
                }

                // Reached only when settings are missing or Initialize threw; the service is
                // disposed here because the caller receives null and has no reference to it.
                service.Dispose();
                return null;
            }
            catch (AmbiguousMatchException e)
            {
                throw new StoreCreationException(e.Message, e);
            }
            catch (TargetInvocationException e)
            {
                // Only a NotSupportedException cause is unwrapped into StoreCreationException; any
                // other TargetInvocationException is rethrown.
                if (e.InnerException is NotSupportedException innerException)
                {
                    throw new StoreCreationException(innerException.Message, innerException);
                }
                else
                {
                    throw e;
                }
            }
        }
    }
}
