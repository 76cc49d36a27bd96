/*
 * Resolves a T from the shared DepInj container; GetService yields null when no registration for T
 * exists.
 */
using Core.Helpers.General;
using Microsoft.Extensions.DependencyInjection;
using MassUpdateByQueryService;

namespace MassUpdateByQueryService
{
    public class DependencyInjectionFactory : IDependencyInjectionFactory
    {
        public T GetService<T>()
        {
            return DepInj.ServiceProvider.GetService<T>();
        }
    }
}
