using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Context;
using Evvitra.Data.LocalContext;

namespace Evvitra.Tests.Support;

/// <summary>Tenant ambiental que la prueba fija a mano.</summary>
public sealed class TestTenant : ITenantContext
{
    public int? CurrentSubscriberId { get; set; }
}

/// <summary>Base PostgreSQL propia de la prueba, creada vacía y borrada al terminar.</summary>
public sealed class PostgresDatabase : IAsyncLifetime
{
    private static readonly string Server = Environment.GetEnvironmentVariable("EVVITRA_TEST_CONNECTION")
        ?? "Host=localhost;Port=5432;Database=evvitra_test;Username=evvitra_test;Password=evvitra_test";
    private readonly string _name = "evvitra_" + Guid.NewGuid().ToString("N");

    public string ConnectionString => new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString;

    public EvvitraCloudDbContext CreateContext(ITenantContext? tenant = null) =>
        new(new DbContextOptionsBuilder<EvvitraCloudDbContext>()
            .UseNpgsql(ConnectionString, b => b.MigrationsHistoryTable("__ef_migrations_history", "tenants"))
            .UseSnakeCaseNamingConvention().Options, tenant);

    public async Task InitializeAsync() => await ExecuteAsync($"CREATE DATABASE \"{_name}\"");

    public async Task DisposeAsync()
    {
        NpgsqlConnection.ClearAllPools();
        await ExecuteAsync($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");
    }

    private static async Task ExecuteAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(Server);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}

/// <summary>Base SQLite en memoria que vive mientras la conexión siga abierta.</summary>
public sealed class SqliteDatabase : IDisposable
{
    public SqliteConnection Connection { get; } = new("Data Source=:memory:");

    public SqliteDatabase() => Connection.Open();

    public EvvitraLocalDbContext CreateContext(ITenantContext? tenant = null) =>
        new(new DbContextOptionsBuilder<EvvitraLocalDbContext>().UseSqlite(Connection).Options, tenant);

    public void Dispose() => Connection.Dispose();
}
