/*
 * Reads a RAS connection's duration from its statistics; any exception is logged as a warning and
 * TimeSpan.Zero is returned instead.
 */
using System;
using DorlaTor.Service.RasApi;

namespace DorlaTor.Service.Vpn.RasVPN
{
	public static class RasExtensions
	{
		private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

		public static TimeSpan GetConnectionDuration(this VpnConnection conn)
		{
			try
			{
				return conn.GetConnectionStatistics().ConnectionDuration;
			}
			catch (Exception ex)
			{
				Logger.WarnException("Error while obtaining RAS connection duration.", ex);
				return TimeSpan.Zero;
			}
		}
	}
}
