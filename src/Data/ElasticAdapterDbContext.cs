/*
 * EF Core context over a SQLite database holding received events, their parameters and the error
 * log. The connection string is a static shared by every instance, so it must be set before the
 * first context is built; Program sets it before building the host, ahead of any service that
 * resolves a context.
 */
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Microsoft.EntityFrameworkCore;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data
{
    public class ElasticAdapterDbContext : DbContext
    {
        /// <summary>
        /// Set by Program from ConnectionStrings:ElasticAdapter.
        /// </summary>
        public static string ConnectionString { get; set; }

        public DbSet<EventInstance> EventInstances { get; set; }
        /// <summary>
        /// Rows here are removed together with their event through the cascade configured below.
        /// </summary>
        public DbSet<EventParameter> EventParameters { get; set; }
        public DbSet<LogErrorMessage> LogErrorMessages { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(ConnectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Deleting an event deletes its parameters.
            modelBuilder.Entity<EventInstance>().HasMany(x => x.Parameters).WithOne()
                .HasForeignKey(x => x.EventInstanceID).OnDelete(DeleteBehavior.Cascade);
        }
    }
}
