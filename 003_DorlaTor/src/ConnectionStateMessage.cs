/*
 * Message type derived from MVVM Light's MessageBase that carries a single ConnectionStatus value
 * and holds no logic beyond that property.
 */
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Messaging;

public class ConnectionStateMessage : MessageBase
{
	private ConnectionStatus connectionState;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public ConnectionStateMessage()
	{
	}

	public ConnectionStatus ConnectionState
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
