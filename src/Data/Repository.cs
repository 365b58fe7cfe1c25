/*
 * Generic EF Core store for any IPersistenceEntity, registered once and shared for every T. Each
 * method takes a fresh context from the factory and disposes it on return, so no tracked state
 * carries from one call to the next and callers always hand in and get back detached objects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
    /// <summary>
    /// Each call works on a context of its own, so entities come back detached.
    /// </summary>
    public class Repository<T> : IRepository<T> where T : class, IPersistenceEntity
    {
        private readonly IDbContextFactory<ElasticAdapterDbContext> contextFactory;

        public Repository(IDbContextFactory<ElasticAdapterDbContext> contextFactory)
        {
            this.contextFactory = contextFactory;
        }

        public IEnumerable<T> GetAll()
        {
            using var context = contextFactory.GetDbContext();
            // ToList loads the rows before the context is disposed; a deferred query would fail
            // once enumerated. Navigation lists such as EventInstance.Parameters stay unloaded,
            // since nothing is included.
            return context.Set<T>().AsNoTracking().ToList();
        }

        public async Task AddAsync(T entity)
        {
            using var context = contextFactory.GetDbContext();
            context.Add(entity);
            await context.SaveChangesAsync();
        }

        public async Task UpdateAsync(T entity)
        {
            using var context = contextFactory.GetDbContext();
            // Update attaches the whole object graph: items whose key is set become Modified,
            // while an EventParameter whose generated Id is still 0 is inserted instead.
            context.Update(entity);
            await context.SaveChangesAsync();
        }

        public async Task DeleteAsync(T entity)
        {
            using var context = contextFactory.GetDbContext();
            context.Remove(entity);
            await context.SaveChangesAsync();
        }
    }
}
