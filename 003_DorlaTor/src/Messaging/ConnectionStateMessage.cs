/*
 * Messenger payload carrying one connection state; deriving from MvvmLight's MessageBase lets it
 * travel through MvvmLight messaging as a plain settable value.
 */
using GalaSoft.MvvmLight.Messaging;
using System.Runtime.CompilerServices;
using ConnectionStates = DorlaTor.Core.Ipc.Model.ConnectionStates;

namespace DorlaTor.Messages
{
	public class VpnConnectionMessage : MessageBase
	{
		private ConnectionStates connectionState;

		public ConnectionStates ConnectionState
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
