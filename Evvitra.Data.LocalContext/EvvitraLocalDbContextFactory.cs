/*
 * Lets the EF Core tooling build the local context at design time, using a fixed SQLite file and
 * the same migrations assembly as the runtime registration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Evvitra.Data.LocalContext
{
    public class EvvitraLocalDbContextFactory : IDesignTimeDbContextFactory<EvvitraLocalDbContext>
    {
        public EvvitraLocalDbContext CreateDbContext(string[] args)
        {
            var optionsBuilder = new DbContextOptionsBuilder<EvvitraLocalDbContext>();

            // The relative file name resolves against the tool's working directory, and the args
            // are ignored.
            optionsBuilder.UseSqlite(
                "Data Source=evvitra_design.db",
                b => b.MigrationsAssembly("Evvitra.Data.LocalContext")
            );

            return new EvvitraLocalDbContext(optionsBuilder.Options);
        }
    }
}
