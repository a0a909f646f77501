/*
 * Starts and supervises an external openvpn process that is driven through its management
 * interface. The constructor builds the command line once. Start kills any running openvpn
 * processes, writes the config file from the template with each remote host swapped for a resolved
 * IP, launches the process and sets the running flag. The Exited handler clears that flag and
 * raises processClosed. kill and Dispose end the process while the flag is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Service.Vpn
{
	/// <summary>
	/// Carries the address chosen for the server, which is null when the lookup returned no
	/// addresses.
	/// </summary>
	public class VpnServerAddressResolvedArgs : EventArgs
	{
		public IPAddress IpAddress { get; private set; }

		public VpnServerAddressResolvedArgs(IPAddress ipAddress)
		{
			IpAddress = ipAddress;
		}
	}
}

namespace DorlaTor.Service.Vpn.OpenVPN
{
	internal class NewLineInputEventArgs : EventArgs
	{
		private string m_line;

		internal NewLineInputEventArgs(string line)
		{
			m_line = line;
		}


		/// <summary>
		/// A null line passed to the constructor reads back as an empty string.
		/// </summary>
		public string line
		{
			get
			{
				if (m_line == null)
				{
					return "";
				}
				else
				{
					return m_line;
				}
			}
		}
	}

	internal class OpenVPN : IDisposable
	{
		static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		readonly OpenVPNConfig config;
		readonly string _configFileTemplate;
		private Process m_process = null;
		/// <summary>
		/// Set only after a successful Start and cleared by exited_event, so kill does nothing
		/// while it is false.
		/// </summary>
		private bool running = false;

		/// <summary>
		/// Optional lookup used in place of Dns.GetHostAddresses when it is set.
		/// </summary>
		public GetHostAddressesDelegate GetHostAddresses; 

		public event EventHandler processClosed;

		public event EventHandler VpnServerAddressResolving;
		public event EventHandler<VpnServerAddressResolvedArgs> VpnServerAddressResolved;

		public int ProcessId
		{
			get { return m_process.Id; }
		}

		private ProcessStartInfo m_psi = new ProcessStartInfo();
		public OpenVPN(OpenVPNConfig config, string configFileTemplate, string host, int port, string logfile)
		{
			this.config = config;
			this._configFileTemplate = configFileTemplate;

			m_psi.FileName = config.OpenVpnExePath;
			m_psi.WorkingDirectory = Path.GetDirectoryName(config.OpenVpnExePath);
			m_psi.WindowStyle = ProcessWindowStyle.Hidden;
			m_psi.UseShellExecute = true;
			m_psi.CreateNoWindow = true;
			m_psi.Arguments = (logfile != null ? "--log \"" + logfile + "\"" : "") + " --management " + host + " " + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + " --management-query-passwords --management-hold --management-signal --management-forget-disconnect --auth-retry interact";
			if (_configFileTemplate != null)
			{
				m_psi.Arguments += " --config \"" + config.OpenVpnConfigFilePath + "\"";
			}
		}

		public void Start()
		{
			// Unhooks the previous process so that its late exit cannot clear running for the new
			// one or raise processClosed again.
			if (m_process != null)
			{
				m_process.Exited -= new EventHandler(exited_event);
			}

			try
			{
				// Every process named openvpn on the machine is killed, waiting up to 500 ms for
				// each. Any failure here is ignored.
				Process[] processes = Process.GetProcessesByName("openvpn");

				foreach (Process process in processes)
				{
					process.Kill();
					process.WaitForExit(500);
				}
			}
			catch (System.Exception)
			{
			}

			Logger.Info("Starting OpenVPN...");

			// This must run before launch, because the --config argument points at the file it
			// writes.
			CreateOpenVpnConfigFile();

			m_process = new Process();
			m_process.StartInfo = m_psi;
			m_process.Exited += new EventHandler(exited_event);
			// Exited is raised only when this is set.
			m_process.EnableRaisingEvents = true;

			try
			{
				m_process.Start();
			}
			catch (Win32Exception ex)
			{
				// As its log says, this one error code is treated as a cancellation or a missing
				// executable. In both branches the method returns without setting running.
				if (ex.ErrorCode == -2147467259)
				{
					Logger.Info("User cancelled OpenVPN start by denying the activity in UAC prompt. Or openvpn file does not exist.");
					return;
				}

				Logger.ErrorException("Could not start OpenVPN. ErrorCode: " + ex.ErrorCode, ex);
				return;
			}

			Logger.Info("OpenVPN is running");
			running = true;
		}

		void CreateOpenVpnConfigFile()
		{
			if (_configFileTemplate == null)
			{
				return;
			}

			// The template holds the config text itself, not a path, and is split into lines.
			string[] cfgContent = ReadAllLines(_configFileTemplate).ToArray();

			ResolveIpAddress(cfgContent);

			Directory.CreateDirectory(config.OpenVpnConfigDir);
			File.WriteAllLines(config.OpenVpnConfigFilePath, cfgContent);
		}

		void ResolveIpAddress(string[] cfgContent)
		{
			for (int i = 0; i < cfgContent.Length; i++)
			{
				string line = cfgContent[i];
				// Matches a line whose first word is remote in any case. "remote-random" is
				// skipped because its seventh character is not whitespace. A bare "remote" is
				// matched and then throws.
				if (line.StartsWith("remote", StringComparison.OrdinalIgnoreCase) && (line.Length == 6 || char.IsWhiteSpace(line[6])))
				{
					string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length < 2)
					{
						throw new InvalidOperationException("Vpn server configuration is malformed - can't read 'remote'");
					}

					Logger.Info("Resolving OpenVPN server FQDN: " + parts[1]);

					this.RaiseEvent(VpnServerAddressResolving);
					// Only the first address is used. If there is none, the line is left as
					// written.
					var serverIpAddress = (GetHostAddresses ?? Dns.GetHostAddresses)(parts[1]).FirstOrDefault();
					this.RaiseEvent(VpnServerAddressResolved, new VpnServerAddressResolvedArgs(serverIpAddress));

					if (serverIpAddress != null)
					{
						// The host is replaced and any further tokens, such as port and protocol, are kept.
						cfgContent[i] = string.Format(" remote {0} {1}", serverIpAddress, string.Join(" ", parts.Skip(2).ToArray()));
					}
				}
			}
		}

		public void kill()
		{
			if (!running)
			{
				return;
			}

			Logger.Info("Forcing OpenVPN to terminate");

			try
			{
				if (m_process != null)
				{
					// Any failure from Kill or Dispose is logged at info level and swallowed.
					m_process.Kill();
					m_process.Dispose();
					m_process = null;
				}
			}
			catch (Exception ex)
			{
				Logger.Info("Harmless exception while terminating openvpn.exe - " + ex);
			}
		}

		public bool isRunning
		{
			get { return running; }
		}

		private void exited_event(object sender, EventArgs args)
		{
			((Process)sender).Exited -= new EventHandler(exited_event);

			running = false;

			Logger.Info("OpenVPN process has exited.");

			// Runs on the thread that raises the process's Exited event.
			processClosed.Invoke(this, new EventArgs());
		}


		/// <summary>
		/// Lines are yielded lazily, and empty text yields no lines.
		/// </summary>
		private static IEnumerable<string> ReadAllLines(string text)
		{
			using (StringReader sr = new StringReader(text))
			{
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					yield return line;
				}
			}
		}

		#region IDisposable Support

		private bool disposed = false;

		// This destructor will run only if the Dispose method
		// does not get called.
		~OpenVPN()
		{
			Dispose(false);
		}

		// Implement IDisposable.
		public void Dispose()
		{
			Dispose(true);
			// This object will be cleaned up by the Dispose method.
			// Therefore, take this object off the finalization queue
			// and prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}

		// Dispose(bool disposing) executes in two distinct scenarios.
		// If disposing equals true, the method has been called directly
		// or indirectly by a user's code.
		// If disposing equals false, the method has been called by the
		// runtime from inside the finalizer.
		private void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called.
			if (!disposed)
			{
				// Ends the process both from Dispose and from the finalizer. The disposed flag
				// keeps it to a single call.
				kill();

				// Note disposing has been done.
				disposed = true;

			}
		}
		#endregion
	}
}
