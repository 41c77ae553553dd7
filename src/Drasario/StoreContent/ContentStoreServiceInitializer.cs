/*
 * Creates the content store service through ProxyActivator, assigns the given parameters to it and
 * awaits its Initialize. The initialized service is returned. When no service is created, the
 * parameters are null or Initialize throws, the error is logged, any created service is disposed
 * and null is returned. Reflection errors raised outside Initialize are rethrown either as
 * StoreCreationException or unchanged.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.StoreCommon;

namespace Drasario.StoreContent
{
    /// <summary>
    /// Builds the store's content service and hands it the content store parameters.
    /// </summary>
    public class ContentStoreServiceInitializer : IStoreServiceInitializer
    {
        /// <summary>
        /// May be null, in which case Process logs, disposes the service and returns null.
        /// </summary>
        private ContentStoreParameters _parameters;

        public ContentStoreServiceInitializer(ContentStoreParameters parameters)
        {
            _parameters = parameters;
        }

        /// <summary>
        /// Returns null when the parameters are missing or initialization fails. Reflection
        /// failures from creating the service escape as StoreCreationException.
        /// </summary>
        public async Task<IStoreService> Process()
        {
            try
            {
                var service = ProxyActivator.Create<IContentStoreService>(typeof(IContentStoreService));
                if (service == null)
                {
                    IDrasarioLogger.LogError<StoreTag>("No content store service found.");
                    return null;
                }

                if (_parameters != null)
                {
                    // Parameters must be set before Initialize, which takes no argument.
                    service.Parameters = _parameters;
                    try
                    {
                        await service.Initialize();
                        return service;
                    }
                    catch (Exception e)
                    {
                        IDrasarioLogger.LogError<StoreTag>($"Initialization of {service.GetType().Name} failed. \n{e}");
                    }
                }
                else
                {
                    IDrasarioLogger.LogError<StoreTag>($"No {nameof(ContentStoreParameters)} given for {service.GetType().Name}.");
                }

                // Reached only when the parameters were null or Initialize threw, so the service
                // that will not be returned is disposed.
                service.Dispose();
                return null;
            }
            catch (AmbiguousMatchException e)
            {
                throw new StoreCreationException(e.Message, e);
            }
            catch (TargetInvocationException e)
            {
                // Only a NotSupportedException inside a TargetInvocationException is wrapped;
                // other inner exceptions rethrow the original unchanged. Exceptions from
                // Initialize are caught by the inner catch and never get here.
                if (e.InnerException is NotSupportedException innerException)
                    throw new StoreCreationException(innerException.Message, innerException);
                throw;
            }
        }
    }
}
