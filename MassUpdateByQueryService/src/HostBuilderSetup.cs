/*
 * Builds the generic host for this service: configuration comes only from appsettings.json next to
 * the executable, Serilog is set up from that configuration, and DepInj.Configure fills the
 * container. Once the host is built, its provider is handed to DepInj so the mapper can resolve
 * services.
 */
using System.IO;
using System.Reflection;
using Core.Db;
using Core.Services.Shared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Microsoft.Extensions.DependencyInjection;

namespace MassUpdateByQueryService
{
    class HostBuilderSetup
    {
        private static IHost host;

        public static void CreateHostBuilderAndDI(string[] args, AppSettings appSettings)
        {
            host = Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    // Dropping default sources removes environment variables and command-line
                    // arguments, so only the JSON file supplies settings.
                    config.Sources.Clear();

                    // Resolved from the assembly's folder, not the working directory; optional
                    // false makes Build throw if the file is missing.
                    config.SetBasePath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))
                        .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
                })
                .UseSerilog((context, config) => { config.ReadFrom.Configuration(context.Configuration); },
                    preserveStaticLogger: false, writeToProviders: false)
                .ConfigureServices((hostContext, services) =>
                {
                    DepInj.Configure(appSettings, services);

                }).Build();

            // Must follow Build, because DepInj.ServiceProvider stays null until this call.
            DepInj.SetServiceProvider(host.Services);
        }

    }
}
