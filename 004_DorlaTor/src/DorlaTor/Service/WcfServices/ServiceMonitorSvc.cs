/*
 * Acts as a client watchdog. The timer starts disarmed; after StartMonitoring, each ReachService
 * call pushes a one-shot 30-second timeout forward. If no call comes in time,
 * ClientConnectionTimeout fires. StopMonitoring disarms the timer. The timer object also serves as
 * the lock.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using DorlaTor.Core;
using DorlaTor.Core.InterProcCommunication;

namespace DorlaTor.Service.WcfServices
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	internal class ServiceMonitorSvc : IServiceMonitorSvc
	{
		private const int ClientTimeoutMs = 30000;

		public event EventHandler ClientConnectionTimeout;

		public ServiceMonitorSvc()
		{
			clientConnectionChecker = new Timer(OnClientConnectionTimeout, null, Timeout.Infinite, Timeout.Infinite);

			processId = System.Diagnostics.Process.GetCurrentProcess().Id;
		}

		#region IServiceMonitorSvc

		public int ReachService()
		{
			// TryEnter keeps pings from ever blocking. If StartMonitoring or StopMonitoring holds
			// the lock, this ping doesn't re-arm the timer but still returns the process id.
			bool lockAcquired = Monitor.TryEnter(clientConnectionChecker);
			try
			{
				if (lockAcquired && clientCanTimeout)
				{
					// An Infinite period makes the timer fire once. Each ping moves that single
					// deadline to 30000 ms from now.
					clientConnectionChecker.Change(ClientTimeoutMs, Timeout.Infinite);
				}
			}
			finally
			{
				if (lockAcquired)
				{
					Monitor.Exit(clientConnectionChecker);
				}
			}
			return processId;
		}

		public void StartMonitoring()
		{
			lock (clientConnectionChecker)
			{
				clientCanTimeout = true;
			}
		}

		public void StopMonitoring()
		{
			lock (clientConnectionChecker)
			{
				clientConnectionChecker.Change(Timeout.Infinite, Timeout.Infinite);
				clientCanTimeout = false;
			}
		}

		#endregion IServiceMonitorSvc

		private void OnClientConnectionTimeout(object state)
		{
			Event.RaiseEvent(this, ClientConnectionTimeout, null);
		}

		private bool clientCanTimeout;

		private readonly Timer clientConnectionChecker;
		private int processId;
	}
}
