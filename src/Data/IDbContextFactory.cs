/*
 * Builds a context for the caller, who disposes it after use.
 */
namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
    public interface IDbContextFactory<T>
    {
        T GetDbContext();
    }
}
