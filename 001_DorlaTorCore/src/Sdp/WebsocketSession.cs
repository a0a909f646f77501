/*
 * Carries SDP messages over a client TLS WebSocket. Each message is framed as a header of three
 * 32-bit integers passed through FixEndianness (version, code, payload length), followed by the
 * payload bytes. OpenAsync must run first, because SendAsync, ReceiveAsync and CloseImpl all use
 * the socket it creates. ReceiveAsync joins message fragments into one frame and then parses it. A
 * close frame becomes an SdpChannelDiedException, which is reported through the base class and
 * then thrown.
 */
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using Message = DorlaTor.Core.Sdp.Transport.TransportSession.Message;

namespace DorlaTor.Core.Sdp;

public class WebsocketSession : Transport.TransportSession
{
	private ClientWebSocket? _webSocket;
	/// <summary>
	/// One MiB chunk per ReceiveAsync call; larger messages arrive in several chunks that are
	/// joined in the output stream.
	/// </summary>
	private const int RECEIVE_BUFFER_SIZE = 1024 * 1024 * 1;
	private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
	/// <summary>
	/// True as soon as OpenAsync has created the socket, even before ConnectAsync has finished.
	/// </summary>
	internal override bool ReadyToSend => _webSocket != null;
	internal override int DefaultPort => 443;

	public WebsocketSession(X509Certificate2Collection certificates, string hostAddress, int serverPort) : base(
		certificates, hostAddress, serverPort)
	{
	}

	public override async Task OpenAsync(CancellationToken ct = default)
	{
		_webSocket = new ClientWebSocket();
		// Certificates are set before connecting so they can be offered during the TLS handshake.
		_webSocket.Options.ClientCertificates = Certificates;
		await _webSocket.ConnectAsync(new Uri($"wss://{_hostAddress}:{Port}"), ct);
	}

	protected override async Task CloseImpl()
	{
		await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Normal close", CancellationToken.None);
	}

	public override async Task SendAsync(Message message, CancellationToken ct = default)
	{
		var (sdpCode, sdpData, sdpVersion) = message;
		using var ms = new MemoryStream();
		await using var bw = new BinaryWriter(ms);
		// Header order must match ReceiveAsync; for example, a 4-byte payload gives a 16-byte
		// frame.
		bw.Write(sdpVersion.FixEndianness());
		bw.Write(((int)sdpCode).FixEndianness());
		bw.Write(sdpData.Length.FixEndianness());
		bw.Write(sdpData);
		var bytes = ms.ToArray();
		// The whole frame goes out as one binary message with endOfMessage set.
		await _webSocket.SendAsync(new ArraySegment<byte>(bytes, 0, bytes.Length), WebSocketMessageType.Binary, true,
			ct);
	}

	protected override async Task<Message> ReceiveAsync(CancellationToken ct)
	{
		WebSocketReceiveResult result = null;
		var buffer = new byte[RECEIVE_BUFFER_SIZE];
		var outputStream = new MemoryStream();

		do
		{
			result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
			// Bytes of a close frame are not added to the message.
			if (result.MessageType != WebSocketMessageType.Close)
				outputStream.Write(buffer, 0, result.Count);
		} while (!result.EndOfMessage);

		if (result.MessageType == WebSocketMessageType.Close)
		{
			var exception = new SdpChannelDiedException(
				"SDP channel closed by the backend - normally happens after few minutes of sleep");
			// Listeners are notified before the exception reaches the caller.
			RaiseSocketExceptionSafe(exception, Transport.TakenSdpSessionLocks.Read, nameof(ReceiveAsync));
			throw exception;
		}

		var version = 0;
		var code = 0;
		var length = 0;
		try
		{
			outputStream.Position = 0;
			using var reader = new BinaryReader(outputStream);

			Logger.Trace("read version");
			version = reader.ReadInt32().FixEndianness();
			Logger.Trace("read code");
			code = reader.ReadInt32().FixEndianness();
			Logger.Trace("read length");
			length = reader.ReadInt32().FixEndianness();
			// With 20 bytes received, 8 remain after the 12-byte header, so any length above 8 is
			// rejected.
			if (length < 0 || length > outputStream.Length - outputStream.Position)
				throw new EndOfStreamException(
					$"Payload length {length} does not match the {outputStream.Length - outputStream.Position} bytes received");
			var bytes = new byte[length];
			var offset = 0;
			// Read may return fewer bytes than asked for, so it loops until the declared length is
			// filled.
			while (offset < length)
			{
				Logger.Trace("read bytes " + offset);
				var read = reader.Read(bytes, offset, length - offset);
				if (read <= 0)
					throw new EndOfStreamException($"Payload ended after {offset} of {length} bytes");
				offset += read;
			}

			Logger.Trace("read complete " + offset);

			var sdpCode = (SdpCode)code;
			return new Message(in sdpCode, in bytes, in version);
		}
		catch (Exception ex)
		{
			// Skips logging when no header field holds a nonzero value yet.
			if (version != 0 || code != 0 || length != 0)
			{
				Logger.Error(ex,
					$"Reader error: {ex.Message} - {ex.InnerException?.Message} ver:{version}, code:{code}, length:{length}");
			}

			throw;
		}
	}

	internal override void Log(Exception ex, string message)
	{
		Logger.Error(ex, message);
	}

	internal override void Log(string message)
	{
		Logger.Info(message);
	}
}
