using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NLog;
using DorlaTor.Core.Vpn;

namespace DorlaTor.Service.Vpn.OpenVPN
{
	/// <summary>
	/// Client of an OpenVPN process' management interface (TCP on the loopback address). It asks
	/// for state notifications, releases the hold the process waits in, answers password prompts
	/// with the connection's credentials, and passes what the process reports to the connection:
	/// its state, the IP assigned to the tunnel, and authentication or fatal errors.
	/// </summary>
	internal class OpenVPNManagment : IDisposable
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly OpenVPNConnection connection;
		private readonly string host;
		private readonly int port;
		private readonly bool releaseHold;
		private readonly object syncRoot = new object();

		private volatile TcpClient client;
		private StreamWriter writer;
		private bool authFailed;
		private IPAddress assignedIp;

		/// <param name="releaseHold">Answer the process' hold (--management-hold) with a release.</param>
		public OpenVPNManagment(OpenVPNConnection connection, string host, int port, bool releaseHold)
		{
			this.connection = connection;
			this.host = host;
			this.port = port;
			this.releaseHold = releaseHold;
		}

		/// <summary>
		/// Connects to the management port; throws a SocketException while the process does not
		/// listen yet.
		/// </summary>
		public void connect()
		{
			var tcpClient = new TcpClient();
			try
			{
				tcpClient.Connect(host, port);
			}
			catch
			{
				tcpClient.Close();
				throw;
			}

			var stream = tcpClient.GetStream();
			var reader = new StreamReader(stream, Encoding.UTF8);
			lock (syncRoot)
			{
				client = tcpClient;
				writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
			}

			new Thread(() => ReadLines(tcpClient, reader)) { IsBackground = true, Name = "OpenVPN management" }.Start();

			Logger.Info("Connected to the OpenVPN management interface on {0}:{1}", host, port);
			send("state on");
		}

		public bool isConnected() => client != null;

		/// <summary>
		/// Asks the process to exit (a SIGTERM through the management interface).
		/// </summary>
		public void sendQuit()
		{
			send("signal SIGTERM");
		}

		/// <summary>
		/// Closes the management connection.
		/// </summary>
		public void disconnect()
		{
			TcpClient tcpClient;
			lock (syncRoot)
			{
				tcpClient = client;
				client = null;
				writer = null;
			}

			tcpClient?.Close();
		}

		/// <summary>
		/// The process has ended, and with it the management connection.
		/// </summary>
		public void setDisconnected()
		{
			disconnect();
		}

		/// <summary>
		/// Forgets the last connection before a new process is connected to.
		/// </summary>
		public void reset()
		{
			disconnect();
			lock (syncRoot)
			{
				authFailed = false;
				assignedIp = null;
			}
		}

		public void Dispose()
		{
			disconnect();
		}

		private void send(string command)
		{
			lock (syncRoot)
			{
				if (writer == null)
				{
					Logger.Warn("Not connected to the OpenVPN management interface; not sent: {0}", command.Split(' ')[0]);
					return;
				}

				try
				{
					writer.WriteLine(command);
				}
				catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
				{
					Logger.Warn("Failed to send to the OpenVPN management interface: {0}", e.Message);
				}
			}
		}

		private void ReadLines(TcpClient tcpClient, StreamReader reader)
		{
			try
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					try
					{
						ProcessLine(line);
					}
					catch (Exception e)
					{
						Logger.Error(e, "Failed to handle OpenVPN management line: " + line);
					}
				}
			}
			catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
			{
				// The connection was closed, by either side.
			}
			finally
			{
				lock (syncRoot)
				{
					if (client == tcpClient)
					{
						client = null;
						writer = null;
					}
				}
				tcpClient.Close();
				Logger.Info("OpenVPN management connection closed");
			}
		}

		private void ProcessLine(string line)
		{
			if (line.StartsWith(">HOLD:", StringComparison.Ordinal))
			{
				if (releaseHold)
					send("hold release");
			}
			else if (line.StartsWith(">PASSWORD:", StringComparison.Ordinal))
			{
				ProcessPasswordLine(line.Substring(">PASSWORD:".Length));
			}
			else if (line.StartsWith(">STATE:", StringComparison.Ordinal))
			{
				ProcessStateLine(line.Substring(">STATE:".Length));
			}
			else if (line.StartsWith(">FATAL:", StringComparison.Ordinal))
			{
				Logger.Error("OpenVPN: " + line);
				connection.error(ConnectionErrorType.Unknown);
			}
			else if (line.StartsWith("ERROR:", StringComparison.Ordinal))
			{
				Logger.Warn("OpenVPN management: " + line);
			}
			else
			{
				Logger.Trace("OpenVPN management: " + line);
			}
		}

		/// <summary>
		/// "Need 'Auth' username/password", "Need 'Private Key' password" or
		/// "Verification Failed: 'Auth'".
		/// </summary>
		private void ProcessPasswordLine(string text)
		{
			var type = GetQuoted(text);
			if (text.StartsWith("Verification Failed", StringComparison.Ordinal))
			{
				Logger.Warn("OpenVPN: verification of '{0}' failed", type);
				lock (syncRoot)
				{
					authFailed = true;
				}
				connection.error(ConnectionErrorType.Auth);
				return;
			}

			if (!text.StartsWith("Need ", StringComparison.Ordinal) || type == null)
			{
				Logger.Warn("OpenVPN: unexpected password request: " + text);
				return;
			}

			bool afterFailedAuthenticate;
			lock (syncRoot)
			{
				afterFailedAuthenticate = authFailed;
			}

			var loginPass = connection.getLoginPass(type, afterFailedAuthenticate);
			if (text.Contains("username/password"))
			{
				send($"username {Quote(type)} {Quote(loginPass[0])}");
			}
			send($"password {Quote(type)} {Quote(loginPass[1])}");
		}

		/// <summary>
		/// "time,NAME,description,local tunnel IP,remote IP,..."
		/// </summary>
		private void ProcessStateLine(string text)
		{
			var fields = text.Split(',');
			if (fields.Length < 2)
			{
				return;
			}

			var name = fields[1];
			Logger.Info("OpenVPN state: " + text);

			if (fields.Length > 3 && (name == "ASSIGN_IP" || name == "CONNECTED") &&
				IPAddress.TryParse(fields[3], out var ip))
			{
				bool isNew;
				lock (syncRoot)
				{
					isNew = !ip.Equals(assignedIp);
					assignedIp = ip;
				}
				if (isNew)
				{
					connection.IpAssigned(ip);
				}
			}

			// Once the connection is stopping (or stopped), late reports of the process don't
			// move it back.
			var current = connection.State.ConnectionState;
			if (current == VPNConnectionState.Stopping || current == VPNConnectionState.Stopped ||
				current == VPNConnectionState.Error)
			{
				return;
			}

			// The other states (CONNECTING, WAIT, AUTH, GET_CONFIG, ASSIGN_IP, ADD_ROUTES, EXITING,
			// ...) are steps of the connecting or reconnecting the connection is already in; an
			// exit is reported by the process' end.
			if (name == "CONNECTED")
			{
				connection.State.ChangeState(VPNConnectionState.Connected);
			}
			else if (name == "RECONNECTING")
			{
				connection.State.ChangeState(VPNConnectionState.Reconnecting);
			}
		}

		/// <summary>
		/// The text between the first pair of single quotes, or null.
		/// </summary>
		private static string GetQuoted(string text)
		{
			int start = text.IndexOf('\'');
			int end = start < 0 ? -1 : text.IndexOf('\'', start + 1);
			return end < 0 ? null : text.Substring(start + 1, end - start - 1);
		}

		/// <summary>
		/// A double-quoted argument of a management command, with backslashes and quotes escaped.
		/// </summary>
		private static string Quote(string value)
		{
			return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}
	}
}
