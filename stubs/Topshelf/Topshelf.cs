// Stand-in for the Topshelf service host (not served by any registry). Only the members the
// service's start calls. It hosts the service as a console program: start, wait until Ctrl+C,
// SIGTERM (under Mono) or the end of standard input, then stop. A console has no service control
// manager: Host's PowerEvent, SessionChanged and Shutdown are where one would tell the host of such
// an event, which it hands to the service's hooks, each only when the matching Enable... was called.
using System;
using System.Threading;

namespace Topshelf
{
	public enum TopshelfExitCode
	{
		Ok = 0,
		AbnormalExit = 1,
		StartServiceFailed = 1067,
		StopServiceFailed = 1068
	}

	/// <summary>Values of the Windows PBT_* power broadcast events.</summary>
	public enum PowerEventCode
	{
		QuerySuspend = 0,
		QuerySuspendFailed = 2,
		Suspend = 4,
		ResumeCritical = 6,
		ResumeSuspend = 7,
		BatteryLow = 9,
		PowerStatusChange = 10,
		OemEvent = 11,
		ResumeAutomatic = 18
	}

	/// <summary>Values of the Windows WTS_* session change events.</summary>
	public enum SessionChangeReasonCode
	{
		ConsoleConnect = 1,
		ConsoleDisconnect = 2,
		RemoteConnect = 3,
		RemoteDisconnect = 4,
		SessionLogon = 5,
		SessionLogoff = 6,
		SessionLock = 7,
		SessionUnlock = 8,
		SessionRemoteControl = 9
	}

	public class PowerEventArguments
	{
		public PowerEventArguments(PowerEventCode eventCode)
		{
			EventCode = eventCode;
		}

		public PowerEventCode EventCode { get; }
	}

	public class SessionChangedArguments
	{
		public SessionChangedArguments(SessionChangeReasonCode reasonCode, int sessionId)
		{
			ReasonCode = reasonCode;
			SessionId = sessionId;
		}

		public SessionChangeReasonCode ReasonCode { get; }

		public int SessionId { get; }
	}

	public interface HostControl
	{
		void RequestAdditionalTime(TimeSpan timeRemaining);

		void Stop();
	}

	public static class HostFactory
	{
		public static TopshelfExitCode Run(Action<HostConfigurator> configure) => New(configure).Run();

		public static Host New(Action<HostConfigurator> configure)
		{
			var configurator = new HostConfigurator();
			configure(configurator);
			return new Host(configurator);
		}
	}

	public class HostConfigurator
	{
		internal Func<HostControl, object> Create;
		internal Action<object, HostControl> Start, Stop, Shutdown;
		internal Func<object, HostControl, PowerEventArguments, bool> Power;
		internal Action<object, HostControl, SessionChangedArguments> Session;
		internal bool PowerEvents, SessionChanged, ShutdownEvent;

		public string ServiceName { get; private set; }

		public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
		{
			var s = new ServiceConfigurator<T>();
			configure(s);
			Create = hc => s.Factory();
			Start = (o, hc) => s.Started?.Invoke((T)o);
			Stop = (o, hc) => s.Stopped?.Invoke((T)o);
			Power = (o, hc, e) => s.Power?.Invoke((T)o, hc, e) ?? true;
			Session = (o, hc, e) => s.Session?.Invoke((T)o, hc, e);
			Shutdown = (o, hc) => s.Shutdown?.Invoke((T)o, hc);
		}

		public void EnablePowerEvents() => PowerEvents = true;

		public void EnableSessionChanged() => SessionChanged = true;

		public void EnableShutdown() => ShutdownEvent = true;

		public void RunAsLocalSystem()
		{
		}

		public void StartAutomatically()
		{
		}

		public void SetServiceName(string name) => ServiceName = name;
	}

	public class ServiceConfigurator<T> where T : class
	{
		internal Func<T> Factory;
		internal Action<T> Started, Stopped;
		internal Func<T, HostControl, PowerEventArguments, bool> Power;
		internal Action<T, HostControl, SessionChangedArguments> Session;
		internal Action<T, HostControl> Shutdown;

		public void ConstructUsing(Func<T> factory) => Factory = factory;

		public void WhenStarted(Action<T> start) => Started = start;

		public void WhenStopped(Action<T> stop) => Stopped = stop;

		public void WhenPowerEvent(Func<T, HostControl, PowerEventArguments, bool> power) => Power = power;

		public void WhenSessionChanged(Action<T, HostControl, SessionChangedArguments> session) => Session = session;

		public void WhenShutdown(Action<T, HostControl> shutdown) => Shutdown = shutdown;
	}

	/// <summary>
	/// Runs one service in the console until it is asked to stop.
	/// </summary>
	public class Host : HostControl
	{
		private readonly HostConfigurator config;
		private readonly ManualResetEvent stopRequested = new ManualResetEvent(false);
		private object service;

		internal Host(HostConfigurator config)
		{
			this.config = config;
		}

		public TopshelfExitCode Run()
		{
			Console.CancelKeyPress += (s, e) =>
			{
				e.Cancel = true;
				Stop();
			};
			StartThread(() =>
			{
				while (Console.In.Read() != -1)
				{
				}
				Stop();
			});
			WatchTerminateSignal();

			try
			{
				service = config.Create(this);
				config.Start(service, this);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("The service {0} failed to start: {1}", config.ServiceName, e);
				return TopshelfExitCode.StartServiceFailed;
			}

			stopRequested.WaitOne();

			try
			{
				config.Stop(service, this);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("The service {0} failed to stop: {1}", config.ServiceName, e);
				return TopshelfExitCode.StopServiceFailed;
			}
			return TopshelfExitCode.Ok;
		}

		public void RequestAdditionalTime(TimeSpan timeRemaining)
		{
		}

		public void Stop() => stopRequested.Set();

		/// <summary>Hands a power event to the service, if it asked for them.</summary>
		public bool PowerEvent(PowerEventCode code) =>
			!config.PowerEvents || service == null || config.Power(service, this, new PowerEventArguments(code));

		/// <summary>Hands a session change to the service, if it asked for them.</summary>
		public void SessionChanged(SessionChangeReasonCode reason, int sessionId)
		{
			if (config.SessionChanged && service != null)
				config.Session(service, this, new SessionChangedArguments(reason, sessionId));
		}

		/// <summary>Hands the system's shutdown to the service, if it asked for it.</summary>
		public void Shutdown()
		{
			if (config.ShutdownEvent && service != null)
				config.Shutdown(service, this);
		}

		/// <summary>
		/// Under Mono, SIGTERM ends the process unless a handler is installed; Mono.Posix's
		/// UnixSignal installs one. Elsewhere there is no such type and nothing is done.
		/// </summary>
		private void WatchTerminateSignal()
		{
			const string posix = ", Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
			var signalType = Type.GetType("Mono.Unix.UnixSignal" + posix);
			var signumType = Type.GetType("Mono.Unix.Native.Signum" + posix);
			if (signalType == null || signumType == null)
				return;

			var signal = (WaitHandle)Activator.CreateInstance(signalType, Enum.Parse(signumType, "SIGTERM"));
			StartThread(() =>
			{
				signal.WaitOne();
				Stop();
			});
		}

		private static void StartThread(ThreadStart run) => new Thread(run) { IsBackground = true }.Start();
	}
}
