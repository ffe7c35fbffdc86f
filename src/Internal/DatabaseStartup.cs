/*
 * Runs queued database initializers in the host's starting phase. It first resolves every
 * registered data source, then resolves the source for each initializer, and only then runs the
 * initializers one at a time in registration order, each inside its own async service scope. A
 * failing initializer stops startup with its original exception.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Data.Internal;

/// <summary>
/// Runs database initializers while the host is starting.
/// </summary>
internal sealed class DatabaseStartup : IHostedLifecycleService
{
    private readonly IServiceProvider services;
    private readonly DatabaseRegistration registration;

    public DatabaseStartup(IServiceProvider services, DatabaseRegistration registration)
    {
        this.services = services;
        this.registration = registration;
    }

    public async Task StartingAsync(CancellationToken cancellationToken)
    {
        // Forces creation of every source, so a broken factory or missing registration throws
        // before any initializer touches a database.
        foreach (var source in registration.Sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Resolve every registered data source before running initializers,
            // also those that have no initialization work.
            DatabaseRegistration.Resolve(services, source);
        }

        // Initializers may target applications' or other modules' data sources,
        // so their DbDataSource types are unknown at compile time.
        var startups = registration.Initializers
            .Select(initializer => (initializer, source: DatabaseRegistration.Resolve(services, initializer.Name)))
            .ToArray();

        // ToArray has already resolved all targets, so a missing named source fails before the
        // first initializer runs.
        foreach (var (initializer, source) in startups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await RunAsync(initializer, source, cancellationToken);
        }
    }

    private async Task RunAsync(DatabaseRegistration.Initializer initializer, DbDataSource source, CancellationToken cancellationToken)
    {
        // On failure the scope is disposed and the original error is rethrown; if disposal also
        // throws, both errors are wrapped in one AggregateException.
        var scope = services.CreateAsyncScope();
        try
        {
            await initializer.RunAsync(scope.ServiceProvider, source, cancellationToken);
        }
        catch (Exception error)
        {
            try
            {
                await scope.DisposeAsync();
            }
            catch (Exception cleanupError)
            {
                throw new AggregateException("Database initialization and scope cleanup both failed.", error, cleanupError);
            }

            throw;
        }

        await scope.DisposeAsync();
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StoppingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
