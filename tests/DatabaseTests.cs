/*
 * Tests of DataModule's database services on a host with two in-memory SQLite sources, the default
 * one and "audit", covering registration rules and what happens at start. CreateBuilder runs
 * DataModule's ConfigureServices before any AddDatabase call and registers the shared runs list as
 * a singleton. Recorder initializers append the source and scope they were given to that list, so
 * a test can check order, source and scope after StartAsync. Failing and BrokenDisposal throw
 * fixed exception objects, so the test can check that an error is propagated as that same object.
 * xUnit creates a new class instance per test, so each test starts with an empty list and new
 * sources.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixvidor.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Ixvidor.Data.Tests;

public sealed class DatabaseTests
{
    /// <summary>
    /// These are static single instances so that Assert.Same can check that start rethrows the very
    /// object, not a wrapper or a copy.
    /// </summary>
    private static readonly Exception Failure = new InvalidOperationException("initializer failed");
    private static readonly Exception DisposalFailure = new InvalidOperationException("disposal failed");

    /// <summary>
    /// The sources are only compared by reference and never queried, so separate in-memory
    /// databases are enough.
    /// </summary>
    private readonly DbDataSource main = SqliteFactory.Instance.CreateDataSource("Data Source=:memory:");
    private readonly DbDataSource audit = SqliteFactory.Instance.CreateDataSource("Data Source=:memory:");
    private readonly List<(DbDataSource Source, IServiceProvider Scope)> runs = [];

    private HostApplicationBuilder CreateBuilder()
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        // This must run before AddDatabase; the first test shows that database registration
        // without it throws.
        new DataModule().ConfigureServices(new ModuleContext(builder.Services));
        builder.Services.AddSingleton(runs);
        builder.Services.AddDatabase(_ => main);
        builder.Services.AddDatabase(_ => audit, "audit");
        return builder;
    }

    private static async Task<Exception> StartFailsAsync(HostApplicationBuilder builder)
    {
        using var host = builder.Build();
        // ThrowsAnyAsync also accepts derived types, so callers check the exact type or the
        // identity of the returned error themselves.
        return await Assert.ThrowsAnyAsync<Exception>(() => host.StartAsync());
    }

    [Fact]
    public async Task ConfigureServices_lets_databases_register_and_start_with_the_host()
    {
        var builder = CreateBuilder();
        builder.Services.AddDatabaseInitializer<Recorder>();
        using var host = builder.Build();
        await host.StartAsync();
        Assert.Same(main, Assert.Single(runs).Source);
        await host.StopAsync();

        var services = new ServiceCollection();
        // A bare ServiceCollection never saw DataModule, so AddDatabase and AddDatabaseInitializer
        // each fail with the same message.
        foreach (var register in new Action[] { () => services.AddDatabase(_ => main), () => services.AddDatabaseInitializer<Recorder>() })
        {
            Assert.Equal("Declare DataModule before registering database services.", Assert.Throws<InvalidOperationException>(register).Message);
        }
    }

    [Fact]
    public void AddDatabase_registers_default_and_named_sources_once()
    {
        var builder = CreateBuilder();
        // CreateBuilder has already registered both names, so a second default registration or a
        // second "audit" registration throws; the unnamed source appears in the message as
        // "(default)".
        Assert.Equal("Database '(default)' is already registered.", Assert.Throws<InvalidOperationException>(() => builder.Services.AddDatabase(_ => audit)).Message);
        Assert.Equal("Database 'audit' is already registered.", Assert.Throws<InvalidOperationException>(() => builder.Services.AddDatabase(_ => main, "audit")).Message);

        using var host = builder.Build();
        // The default source resolves as an unkeyed DbDataSource and the named one as a keyed
        // service under its name.
        Assert.Same(main, host.Services.GetRequiredService<DbDataSource>());
        Assert.Same(audit, host.Services.GetRequiredKeyedService<DbDataSource>("audit"));
    }

    /// <summary>
    /// An empty name, a whitespace name and a name containing ':' are each rejected with
    /// ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(" ")]
    [InlineData("a:b")]
    public void AddDatabase_rejects_bad_names(string name) =>
        Assert.Throws<ArgumentException>(() => CreateBuilder().Services.AddDatabase(_ => main, name));

    [Fact]
    public async Task Initializers_run_in_order_each_on_its_source_in_its_own_scope()
    {
        var builder = CreateBuilder();
        builder.Services.AddDatabaseInitializer<Recorder>();
        builder.Services.AddDatabaseInitializer<Recorder>("audit");
        using var host = builder.Build();
        await host.StartAsync();

        // Initializers run in registration order, so the default source comes first and "audit"
        // second.
        Assert.Equal([main, audit], runs.Select(run => run.Source));
        Assert.NotSame(runs[0].Scope, runs[1].Scope);
        // Each run gets its own scope, and neither scope is the root provider.
        Assert.DoesNotContain(host.Services, runs.Select(run => run.Scope));
        await host.StopAsync();
    }

    [Fact]
    public async Task A_failing_initializer_stops_the_start_with_its_own_errors()
    {
        var failing = CreateBuilder();
        failing.Services.AddDatabaseInitializer<Failing>();
        failing.Services.AddDatabaseInitializer<Recorder>();
        // Failing is registered first and throws, so Recorder never runs, and start surfaces
        // Failure itself.
        Assert.Same(Failure, await StartFailsAsync(failing));

        var brokenScope = CreateBuilder();
        brokenScope.Services.AddScoped<BrokenDisposal>();
        brokenScope.Services.AddDatabaseInitializer<Failing>();
        // The failing scope also holds BrokenDisposal, so disposing the scope throws as well; both
        // errors arrive together, the initializer's error first.
        var error = Assert.IsType<AggregateException>(await StartFailsAsync(brokenScope));
        Assert.Equal([Failure, DisposalFailure], error.InnerExceptions);
        Assert.Empty(runs);
    }

    [Fact]
    public async Task Sources_that_fail_to_resolve_stop_the_start_before_any_initializer()
    {
        var missing = CreateBuilder();
        missing.Services.AddDatabaseInitializer<Recorder>();
        missing.Services.AddDatabaseInitializer<Recorder>("missing");
        // No source is registered as "missing", so start throws even though the default Recorder
        // comes first; the empty runs list below shows it did not run.
        Assert.IsType<InvalidOperationException>(await StartFailsAsync(missing));

        var broken = CreateBuilder();
        // No initializer targets "broken", yet its throwing factory still stops the start with
        // Failure, so registered sources are resolved before any initializer runs.
        broken.Services.AddDatabase(_ => throw Failure, "broken");
        broken.Services.AddDatabaseInitializer<Recorder>();
        Assert.Same(Failure, await StartFailsAsync(broken));
        Assert.Empty(runs);
    }

    /// <summary>
    /// An IServiceProvider resolved inside a scope is that scope's provider, which is what the
    /// scope checks compare.
    /// </summary>
    private sealed class Recorder(List<(DbDataSource Source, IServiceProvider Scope)> runs, IServiceProvider scope) : IDatabaseInitializer
    {
        public Task InitializeAsync(DbDataSource dataSource, CancellationToken cancellationToken)
        {
            runs.Add((dataSource, scope));
            return Task.CompletedTask;
        }
    }

    private sealed class Failing(IServiceProvider scope) : IDatabaseInitializer
    {
        public Task InitializeAsync(DbDataSource dataSource, CancellationToken cancellationToken)
        {
            // Resolving the scoped BrokenDisposal makes the scope dispose it when the scope ends.
            scope.GetService<BrokenDisposal>();
            throw Failure;
        }
    }

    private sealed class BrokenDisposal : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => throw DisposalFailure;
    }
}
