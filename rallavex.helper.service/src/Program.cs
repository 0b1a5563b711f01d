/*
 * Builds a generic host that runs Worker in the background and can run as a Windows service.
 */
using rallavex.update.helper;

internal class Program
{
    static async Task Main(string[] args)
    {
        var host = Host.CreateDefaultBuilder(args).ConfigureServices(services=>
        {
            services.AddHostedService<Worker>();
        }).UseWindowsService().Build();

        await host.RunAsync();
    }
}
