/*
 * Keeps the registered source names and queued initializers in one instance stored in the service
 * collection, and resolves a DbDataSource by name, with null meaning the unkeyed default.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Data.Internal;

/// <summary>
/// Provider-free bridge between name-only initializer registration and concrete
/// typed data sources registered by provider libraries after Ixvidor.Data.
/// </summary>
internal sealed class DatabaseRegistration
{
    /// <summary>
    /// Takes the last unkeyed registration, so a repeated DataModule registration wins; a
    /// factory-based registration has no ImplementationInstance and ends in the throw.
    /// </summary>
    public static DatabaseRegistration Get(IServiceCollection services) =>
        services.LastOrDefault(descriptor => !descriptor.IsKeyedService && descriptor.ServiceType == typeof(DatabaseRegistration))
            ?.ImplementationInstance as DatabaseRegistration
        ?? throw new InvalidOperationException("Declare DataModule before registering database services.");

    /// <summary>
    /// Null passes; empty or whitespace names and names containing ':' throw ArgumentException.
    /// </summary>
    public static void ValidateName(string? name)
    {
        if (name is null)
        {
            return;
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (name.Contains(':')) throw new ArgumentException("A database name cannot contain ':'.", nameof(name));
    }

    public static DbDataSource Resolve(IServiceProvider services, string? name) => name is null
        ? services.GetRequiredService<DbDataSource>()
        : services.GetRequiredKeyedService<DbDataSource>(name);

    public List<string?> Sources { get; } = [];
    public List<Initializer> Initializers { get; } = [];

    internal sealed record Initializer(string? Name, Func<IServiceProvider, DbDataSource, CancellationToken, Task> RunAsync);
}
