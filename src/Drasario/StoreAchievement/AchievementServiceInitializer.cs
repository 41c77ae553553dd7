/*
 * Creates the achievement store service through ProxyActivator, picks from the configured
 * parameter set the entry whose type matches the service's ParametersType, and awaits the
 * service's Initialize with it. The initialized service is returned. When no service is created,
 * no matching parameter exists or Initialize throws, the error is logged, any created service is
 * disposed and null is returned. Reflection errors raised outside Initialize are rethrown either
 * as StoreCreationException or unchanged.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.StoreCommon;

namespace Drasario.StoreAchievement
{
    /// <summary>
    /// Builds the store's achievement service and hands it the achievement parameters whose type
    /// matches the one the service asks for.
    /// </summary>
    public class AchievementServiceInitializer : IStoreServiceInitializer
    {
        /// <summary>
        /// May be null, in which case Process logs the missing parameter and returns null.
        /// </summary>
        private DefaultStoreAchievementsParameters _parameters;

        public AchievementServiceInitializer(DefaultStoreAchievementsParameters parameters)
        {
            _parameters = parameters;
        }

        /// <summary>
        /// Returns null when parameters are missing or initialization fails. Reflection failures
        /// from creating the service escape as StoreCreationException.
        /// </summary>
        public async Task<IStoreService> Process()
        {
            try
            {
                var service = ProxyActivator.Create<IAchievementStoreService>(typeof(IAchievementStoreService));
                if (service == null)
                {
                    IDrasarioLogger.LogError<StoreTag>("No achievement service found.");
                    return null;
                }

                IDefaultStoreAchievementsParameter parameter = null;
                if (_parameters != null && _parameters.TryGetParameterOfType(service.ParametersType, out parameter))
                {
                    try
                    {
                        await service.Initialize(parameter);
                        return service;
                    }
                    catch (Exception e)
                    {
                        IDrasarioLogger.LogError<StoreTag>($"Initialization of {service.GetType().Name} failed. \n{e}");
                    }
                }
                else
                {
                    IDrasarioLogger.LogError<StoreTag>($"No parameters of type {service.ParametersType.Name} found for {service.GetType().Name}.");
                }

                // Reached only when no parameter matched or Initialize threw, so a service that
                // will not be returned is disposed here.
                service.Dispose();
                return null;
            }
            catch (AmbiguousMatchException e)
            {
                throw new StoreCreationException(e.Message, e);
            }
            catch (TargetInvocationException e)
            {
                // Only a NotSupportedException wrapped in a TargetInvocationException becomes a
                // StoreCreationException; any other inner exception rethrows the original with its
                // stack trace. Exceptions from Initialize never reach this point, as the inner
                // catch takes them.
                if (e.InnerException is NotSupportedException innerException)
                    throw new StoreCreationException(innerException.Message, innerException);
                throw;
            }
        }
    }
}
