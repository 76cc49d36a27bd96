// Stand-in for Topshelf, with only the members the service calls: HostFactory.Run runs the service
// in the console until Ctrl+C or SIGTERM. It installs no Windows service; the settings that only a
// Windows service uses are taken and ignored.
using System.Runtime.InteropServices;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0
    }

    public static class HostFactory
    {
        /// <summary>
        /// Builds the service, starts it, waits for Ctrl+C or SIGTERM, then stops it.
        /// </summary>
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);

            using var stopped = new ManualResetEventSlim();
            Action<PosixSignalContext> stop = context =>
            {
                context.Cancel = true;
                stopped.Set();
            };
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
            host.Run(stopped.Wait);
            return TopshelfExitCode.Ok;
        }
    }

    public class HostConfigurator
    {
        private Action<Action> _run;
        private string _serviceName;

        public void Service<T>(Action<ServiceConfigurator<T>> configure)
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            _run = waitForStop =>
            {
                var instance = service.Factory(_serviceName);
                service.Started(instance);
                waitForStop();
                service.Stopped(instance);
            };
        }

        internal void Run(Action waitForStop)
        {
            _run(waitForStop);
        }

        public void SetServiceName(string name)
        {
            _serviceName = name;
        }

        public void UseEnvironmentBuilder(Func<HostConfigurator, object> environmentBuilder) { }
        public void RunAsLocalSystem() { }
        public void SetDescription(string description) { }
        public void SetDisplayName(string name) { }
        public void StartAutomaticallyDelayed() { }
    }

    public class ServiceConfigurator<T>
    {
        internal Func<string, T> Factory;
        internal Action<T> Started;
        internal Action<T> Stopped;

        public void ConstructUsing(Func<string, T> factory)
        {
            Factory = factory;
        }

        public void WhenStarted(Action<T> started)
        {
            Started = started;
        }

        public void WhenStopped(Action<T> stopped)
        {
            Stopped = stopped;
        }
    }
}

namespace Topshelf.Runtime.DotNetCore
{
    public class DotNetCoreEnvironmentBuilder
    {
        public DotNetCoreEnvironmentBuilder(HostConfigurator configurator) { }
    }
}
