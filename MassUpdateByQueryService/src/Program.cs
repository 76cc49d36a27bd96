/*
 * Starts the service: settings are loaded, the DI container is built from them, and Topshelf then
 * hosts a MassUpdateByQueryMainEntry taken from that container, calling its Start and Stop.
 * HostFactory.Run blocks until the service halts, after which buffered logs are flushed and
 * Topshelf's result becomes the process exit code.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.InteropServices;
using Topshelf;
using Topshelf.Runtime.DotNetCore;
using MassUpdateByQueryService;
using Serilog;

class Program
{

    static void Main(string[] args)
    {
        var appSettings = new AppSettings();
        // Must precede CreateHostBuilderAndDI and the ServiceName reads below, since AppSettings
        // getters fail until configuration is loaded.
        appSettings.SetupConfig();

        HostBuilderSetup.CreateHostBuilderAndDI(args, appSettings);

        // Get the logger.
        ILogger logger = DepInj.ServiceProvider.GetService<ILogger>();
        logger.Information("Tracker Mass Update By Query Service Starting...");

        //We're using topshelf to manage the program
        TopshelfExitCode rc = HostFactory.Run(x =>
        {
            // Use the .NET Core environment builder for anything other than windows
            if (
              RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ||
              RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                x.UseEnvironmentBuilder(target => new DotNetCoreEnvironmentBuilder(target));
            }

            x.Service<MassUpdateByQueryMainEntry>(s =>
            {
                // Resolved from the container so its dependencies are injected.
                s.ConstructUsing(name => DepInj.ServiceProvider.GetService<MassUpdateByQueryMainEntry>());
                s.WhenStarted(tc => tc.Start());
                s.WhenStopped(tc => tc.Stop());
            });
            x.RunAsLocalSystem();

            x.SetDescription("Tracker Mass Update By Query System");
            x.SetDisplayName(appSettings.ServiceName);
            x.SetServiceName(appSettings.ServiceName);

            x.StartAutomaticallyDelayed();
        });

        logger.Information("Tracker Mass Update By Query Service Halted...");

        // Flushes buffered Serilog events before exit, so it comes after the last log call.
        Log.CloseAndFlush();

        int exitCodeValue = (int)Convert.ChangeType(rc, rc.GetTypeCode());
        Environment.ExitCode = exitCodeValue;
    }
}
