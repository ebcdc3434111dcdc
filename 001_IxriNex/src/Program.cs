using IxriNex.Common.Utilities;
using IxriNex;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using IxriNex.Controllers;

class Program
{
    static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // The service name comes from AppId.Get(), so the name the service is registered under
        // with Windows must match what that call returns.
        builder.Services.AddWindowsService(options => { options.ServiceName = AppId.Get(); });
        builder.Services.AddHostedService<IxriNexService>();
        
        builder.Services.Configure<HostOptions>(options =>
        {
            // Stopping the host waits up to 60 seconds for hosted services, IxriNexService included,
            // to finish before shutdown goes ahead anyway.
            options.ShutdownTimeout = TimeSpan.FromSeconds(60);
        });           
             
        var host = builder.Build();
        
        // Blocks until the host stops, either by a Windows service stop or by Ctrl+C when run from
        // a console.
        host.Run();  // Runs and blocks until Ctrl+C

    }
}
