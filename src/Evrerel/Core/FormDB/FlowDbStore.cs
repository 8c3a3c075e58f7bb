/*
 * Exposes an Entity Framework Core context of type TContext through the IFlowDbStore contract.
 * Each member forwards straight to the wrapped context, so change tracking, saving and raw SQL all
 * act on that one context instance. The flow type and form table definition sets are resolved from
 * it on every access instead of being stored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evrerel.Core.Models;

namespace Evrerel.Core.FormDB
{
    /// <summary>
    /// 流程文件等储存
    /// </summary>
    /// <typeparam name="TContext"></typeparam>
    public class FlowDbStore<TContext> : IFlowDbStore
        where TContext : DbContext
    {
        public FlowDbStore(TContext context)
        {
            Context = context;
        }
        /// <summary>
        /// Context.Set is called on every read, so this returns the context's set for FlowType
        /// rather than a cached copy.
        /// </summary>
        public DbSet<FlowType> FlowTypes => Context.Set<FlowType>();

        public DbSet<FormTableDefine> FormTableDefines => Context.Set<FormTableDefine>();

        /// <summary>
        /// Assigned only by the constructor; every other member of the store depends on it.
        /// </summary>
        public TContext Context { get; private set; }

        public DatabaseFacade Database => Context.Database;

        public EntityEntry<TEntity> Add<TEntity>(TEntity entity) where TEntity : class
        {
            return Context.Add(entity);
        }

        public ValueTask<EntityEntry<TEntity>> AddAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : class
        {
            return Context.AddAsync(entity, cancellationToken);
        }

        public EntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class
        {
            return Context.Entry(entity);
        }

        public EntityEntry<TEntity> Remove<TEntity>(TEntity entity) where TEntity : class
        {
            return Context.Remove(entity);
        }

        public int SaveChanges()
        {
            return Context.SaveChanges();
        }

        public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            return Context.SaveChangesAsync(cancellationToken);
        }

        public DbSet<TEntity> Set<TEntity>() where TEntity : class
        {
            return Context.Set<TEntity>();
        }
    }
}
