/*
 * Load-all and async add, update and delete for stored entities; Repository opens one context per
 * call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
    public interface IRepository<T> where T : class, IPersistenceEntity
    {
        IEnumerable<T> GetAll();

        Task AddAsync(T entity);

        Task UpdateAsync(T entity);

        Task DeleteAsync(T entity);
    }
}
