/*
 * Builds the context for EF Core design-time tools such as migrations, on SQL Server, using the
 * first command-line argument as the connection string, or a local default when none is given.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace SmartManagement.Infrastructure;

internal sealed class SmartManagementDbContextFactory : IDesignTimeDbContextFactory<SmartManagementDbContext>
{
    private const string DefaultConnectionString =
        "Server=(localdb)\\MSSQLLocalDB;Database=SmartManagement;Trusted_Connection=True;MultipleActiveResultSets=true";

    public SmartManagementDbContext CreateDbContext(string[] args)
    {
        var connectionString = args.Length > 0 ? args[0] : DefaultConnectionString;
        var options = new DbContextOptionsBuilder<SmartManagementDbContext>()
            .UseSqlServer(connectionString)
            .Options;

        // No scope provider is passed, so company filters are off at design time.
        return new SmartManagementDbContext(options);
    }
}
