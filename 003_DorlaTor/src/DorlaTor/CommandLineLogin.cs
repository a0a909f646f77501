/*
 * Carries login credentials passed as a single /l argument: Base64 of UTF-8 "username:password",
 * with '=' padding written as %3D. ToCmdArg produces this form and CreateFromCmdArgs reads it
 * back.
 */
using System;
using System.Linq;
using System.Text;
using NLog;

namespace DorlaTor
{
	public class CommandLineLogin
	{
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		public string Username { get; private set; }
		
		public string Password { get; private set; }

		public CommandLineLogin(string username, string password)
		{
			Username = username;
			Password = password;
		}

		public static CommandLineLogin CreateFromCmdArgs(string[] args)
		{
			// Only the first argument starting with /l, in any case, is read; a decoded value
			// without a colon gives null.
			foreach (var cmdPart in args.Where(a => a.StartsWith("/l", StringComparison.OrdinalIgnoreCase)))
			{
				var cmdValue = Convert.FromBase64String(cmdPart.Substring(2).Replace("%3D", "=").Trim());
				// Splits at the first colon only, so "a:b:c" gives username "a" and password
				// "b:c".
				var parts = Encoding.UTF8.GetString(cmdValue).Split(new[] { ':' }, 2);
				if (parts.Length != 2)
					return null;
				return new CommandLineLogin(parts[0], parts[1]);
			}
			return null;
		}

		public string ToCmdArg()
		{
			var textBytes = Encoding.UTF8.GetBytes(Username + ":" + Password);
			return "/l" + Convert.ToBase64String(textBytes).Replace("=", "%3D");
		}
	}
}
