using Connection;
using GalaSoft.MvvmLight.Messaging;
using System.Runtime.CompilerServices;

namespace Messaging
{
	/// <summary>
	/// Messenger payload that carries a ConnectionState.
	/// </summary>
	public class ConnectionStateMessage : MessageBase
	{
		private ConnectionState connectionState;

		public ConnectionState ConnectionState
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return connectionState;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				connectionState = value;
			}
		}
	}
}
