/*
 * Holds one ServiceMonitor per instance; AppCommands.Quit stops its monitoring.
 */
namespace DorlaTor
{
	internal class AppServices
	{
		public ServiceMonitor ServiceMonitor { get; private set; }

		public AppServices()
		{
			ServiceMonitor = new ServiceMonitor();
		}
	}
}
