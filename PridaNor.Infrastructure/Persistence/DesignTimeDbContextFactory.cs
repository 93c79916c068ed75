/*
 * Gives EF Core design-time tools, such as migrations, a context on a fixed local SQLite file and
 * no user service, so tenant scoping is off.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace PridaNor.Infrastructure.Persistence;

public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<PridaNorDbContext>
{
    public PridaNorDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<PridaNorDbContext>();
        options.UseSqlite("Data Source=design_time.db");
        return new PridaNorDbContext(options.Options);
    }
}
