/*
 * Does the module host's part for DataModule on a Microsoft.Extensions.Hosting host with SQLite:
 * binds the module's settings from SETTINGS_FILE, registers the default and "audit" sources,
 * inserts each VALUE into both while the host starts, then prints the rows of each source.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixvidor.Core;
using Ixvidor.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Only the settings file is required; with no VALUEs, args[1..] is empty and the tables are
// created without rows.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: SETTINGS_FILE VALUE...");
    return 2;
}

try
{
    // DisableDefaults makes the builder skip its default configuration and logging setup.
    var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
    var module = new DataModule();
    var moduleBuilder = new ModuleBuilder();
    // This fills moduleBuilder.Settings, so it must run before the binding loop.
    module.ConfigureModule(moduleBuilder);
    using (var settings = JsonDocument.Parse(File.ReadAllText(args[0])))
    {
        foreach (var context in moduleBuilder.Settings)
        {
            foreach (var declaration in context.GetSettingsDeclarations())
            {
                // Each declaration binds its own section of the whole JSON and is registered as a
                // singleton under its type, which lets CreateSqlite resolve
                // ConnectionStringsSettings later.
                builder.Services.AddSingleton(declaration.Type, declaration.Bind(settings.RootElement)!);
            }
        }
    }

    // This runs before AddDatabase because, as the tests show, database registration throws
    // without it.
    module.ConfigureServices(new ModuleContext(builder.Services));

    // The factory runs when the source is resolved, and the name picks the entry from the bound
    // ConnectionStrings.
    builder.Services.AddDatabase(provider => CreateSqlite(provider, "Main"));
    builder.Services.AddDatabase(provider => CreateSqlite(provider, "Audit"), "audit");
    builder.Services.AddSingleton(new Values(args[1..]));
    // Both registrations share the one Values singleton and run during StartAsync, default first,
    // so each VALUE lands in both sources.
    builder.Services.AddDatabaseInitializer<ValuesInitializer>();
    builder.Services.AddDatabaseInitializer<ValuesInitializer>("audit");

    using var host = builder.Build();
    await host.StartAsync();
    // Reading happens after StartAsync, when the initializers have created and filled the tables.
    await PrintAsync("default", host.Services.GetRequiredService<DbDataSource>());
    await PrintAsync("audit", host.Services.GetRequiredKeyedService<DbDataSource>("audit"));
    await host.StopAsync();
    return 0;
}
catch (Exception error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}

static DbDataSource CreateSqlite(IServiceProvider provider, string name) =>
    SqliteFactory.Instance.CreateDataSource(provider.GetRequiredService<ConnectionStringsSettings>()[name]);

static async Task PrintAsync(string name, DbDataSource source)
{
    await using var command = source.CreateCommand("SELECT value FROM items");
    await using var reader = await command.ExecuteReaderAsync();
    while (await reader.ReadAsync())
    {
        Console.WriteLine($"{name}: {reader.GetString(0)}");
    }
}

/// <summary>The VALUEs given on the command line.</summary>
internal sealed record Values(string[] Items);

/// <summary>Creates the items table if missing and inserts each value as a parameter.</summary>
internal sealed class ValuesInitializer(Values values) : IDatabaseInitializer
{
    /// <summary>
    /// Because of IF NOT EXISTS, running again on the same database files appends the VALUEs to the
    /// rows already there.
    /// </summary>
    public async Task InitializeAsync(DbDataSource dataSource, CancellationToken cancellationToken)
    {
        await using (var create = dataSource.CreateCommand("CREATE TABLE IF NOT EXISTS items (value TEXT NOT NULL)"))
        {
            await create.ExecuteNonQueryAsync(cancellationToken);
        }

        foreach (var value in values.Items)
        {
            // Each VALUE is bound as the $value parameter and not pasted into the SQL, so quotes
            // inside it stay part of the stored text.
            await using var insert = dataSource.CreateCommand("INSERT INTO items (value) VALUES ($value)");
            var parameter = insert.CreateParameter();
            parameter.ParameterName = "$value";
            parameter.Value = value;
            insert.Parameters.Add(parameter);
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
