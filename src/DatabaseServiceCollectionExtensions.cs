/*
 * Registers database sources and their startup initializers on the service collection, recording
 * each in the DatabaseRegistration instance that DataModule adds, so both methods throw unless
 * DataModule's services were configured first. AddDatabase puts the factory in the container,
 * unkeyed for the default and keyed by name otherwise, while AddDatabaseInitializer queues a run
 * that the startup service later performs against the named source.
 */
using System;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixvidor.Data.Internal;

namespace Ixvidor.Data;

public static class DatabaseServiceCollectionExtensions
{
    /// <summary>
    /// Registers an application-owned <see cref="DbDataSource"/> factory.
    /// </summary>
    /// <param name="name">Provider-free identity; <see langword="null"/> is the unnamed default.</param>
    public static IServiceCollection AddDatabase(this IServiceCollection services, Func<IServiceProvider, DbDataSource> factory, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(factory);
        DatabaseRegistration.ValidateName(name);

        var registration = DatabaseRegistration.Get(services);
        // Sources holds null for the default, so a second default or a repeated name is rejected
        // before anything is added to the container.
        if (registration.Sources.Contains(name))
        {
            throw new InvalidOperationException($"Database '{name ?? "(default)"}' is already registered.");
        }

        if (name is null)
        {
            services.AddSingleton(factory);
        }
        else
        {
            services.AddKeyedSingleton<DbDataSource>(name, (provider, _) => factory(provider));
        }

        registration.Sources.Add(name);
        return services;
    }

    /// <summary>
    /// Runs <typeparamref name="TInitializer"/> against the data source while the host is starting.
    /// </summary>
    /// <param name="name">Provider-free identity; <see langword="null"/> is the unnamed default.</param>
    public static IServiceCollection AddDatabaseInitializer<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TInitializer>(this IServiceCollection services, string? name = null)
        where TInitializer : class, IDatabaseInitializer
    {
        ArgumentNullException.ThrowIfNull(services);
        DatabaseRegistration.ValidateName(name);

        var registration = DatabaseRegistration.Get(services);
        // Initializers are not deduplicated, and their name is not checked against Sources here; a
        // missing source only fails at startup when it is resolved.
        services.TryAddTransient<TInitializer>();
        registration.Initializers.Add(new DatabaseRegistration.Initializer(
            name,
            (provider, source, token) => provider.GetRequiredService<TInitializer>().InitializeAsync(source, token)));

        return services;
    }
}
