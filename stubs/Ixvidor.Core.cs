/*
 * Stand-in for the module framework Ixvidor.Core, which no registry serves: a module declares its
 * settings contexts on a ModuleBuilder for the host to bind, then adds its services through a
 * ModuleContext over the app's service collection.
 */
using System.Collections.Generic;
using Confio;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Core;

public abstract class IxvidorModule
{
    public virtual void ConfigureModule(ModuleBuilder builder)
    {
    }

    public virtual void ConfigureServices(ModuleContext context)
    {
    }
}

public sealed class ModuleBuilder
{
    private readonly List<ISettingsContext> settings = [];

    /// <summary>The settings contexts the module declared, in order, for the host to bind.</summary>
    public IReadOnlyList<ISettingsContext> Settings => settings;

    public void AddSettings(ISettingsContext context) => settings.Add(context);
}

public sealed class ModuleContext
{
    public ModuleContext(IServiceCollection services)
    {
        Services = services;
    }

    public IServiceCollection Services { get; }
}
