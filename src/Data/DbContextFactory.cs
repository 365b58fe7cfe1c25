/*
 * Creates a new ElasticAdapterDbContext on each call and makes sure its database exists before
 * returning it.
 */
namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
	public class DbContextFactory : IDbContextFactory<ElasticAdapterDbContext>
	{
		public ElasticAdapterDbContext GetDbContext()
		{
			var dbContext = new ElasticAdapterDbContext();
			dbContext.Database.EnsureCreated();

			return dbContext;
		}
	}
}
