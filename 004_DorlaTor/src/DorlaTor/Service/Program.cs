using Topshelf;

namespace DorlaTor.Service
{
    public static class Program
    {
        private static int Main()
        {
            return (int)HostFactory.Run(Configure);
        }

        /// <summary>
        /// How Topshelf hosts the service: its start, stop and event hooks, and its name.
        /// </summary>
        public static void Configure(HostConfigurator x)
        {
            x.Service<Service>(s =>
            {
                s.ConstructUsing(() => new Service());
                s.WhenStarted(svc => svc.Start());
                s.WhenStopped(svc => svc.Stop());
                s.WhenPowerEvent((svc, hostControl, arg) => svc.OnPowerEvent(hostControl, arg));
                s.WhenSessionChanged((svc, hostControl, arg) => svc.OnSessionChanged(arg));
                s.WhenShutdown((svc, hostControl) => svc.OnShutdown(hostControl));
            });
            x.EnablePowerEvents();
            x.EnableSessionChanged();
            x.EnableShutdown();
            x.RunAsLocalSystem();
            x.StartAutomatically();
            x.SetServiceName(Utils.GetDefaultServiceName());
        }
    }
}
