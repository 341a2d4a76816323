using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Prirelix.Edge.Service.Hosting;

/// <summary>
/// Builds the generic host with the Windows-service lifetime. Started by the service control
/// manager the host reports its state to it and uses the executable directory as content root;
/// started from a console it runs as an ordinary console host.
/// </summary>
internal static class EdgeServiceHost
{
    internal static IHost Build(string[] args, Action<IServiceCollection> configureServices)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(configureServices);

        return Host.CreateDefaultBuilder(args)
            .UseWindowsService(options => options.ServiceName = EdgeServiceIdentity.ServiceName)
            .ConfigureServices(configureServices)
            .Build();
    }
}
