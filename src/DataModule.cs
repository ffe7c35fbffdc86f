/*
 * Declares the ConnectionStrings settings context and registers the shared DatabaseRegistration
 * instance plus the startup hosted service.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixvidor.Core;
using Ixvidor.Data.Internal;

namespace Ixvidor.Data;

public sealed class DataModule : IxvidorModule
{
    /// <summary>
    /// Declares the source-generated settings shape for Ixvidor.Data.
    /// </summary>
    /// <param name="builder">The settings declaration builder.</param>
    public override void ConfigureModule(ModuleBuilder builder)
    {
        builder.AddSettings(ConnectionStringsContext.Default);
    }

    public override void ConfigureServices(ModuleContext context)
    {
        // Registered as an instance because DatabaseRegistration.Get reads ImplementationInstance
        // from the collection while later registrations run.
        context.Services.AddSingleton(new DatabaseRegistration());
        context.Services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService, DatabaseStartup>();
    }
}
