/*
 * Registers the flow store, the raw SQL helper and the form service as scoped services. TryAdd
 * leaves existing registrations in place. FlowDbStore<TContext> needs TContext to be resolvable
 * from the container.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Evrerel.Core.FormDB;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class FlowDbEFBuilderExtensions
    {
        public static void AddVtFlowDbService<TContext>(this IServiceCollection services)
            where TContext : DbContext, IFlowDbStore
        {
            var contextType = typeof(TContext);

            services.TryAddScoped(typeof(IFlowDbStore), typeof(FlowDbStore<>).MakeGenericType(contextType));

            //service
            services.TryAddScoped<IRawSql, RawSql>();
            services.TryAddScoped<IFlowFormService, FlowFormService>();
        }
    }
}
