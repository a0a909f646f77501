/*
 * Holds one filtering rule as a mutable object: an action and protocol from the network-filtering
 * service types, a direction value, local and remote addresses as raw byte arrays with one mask,
 * local and remote ports, and two free-text strings. Every field has a plain getter and setter
 * pair with no validation. Callers build a rule field by field after the empty constructor and
 * read it back the same way.
 */
using NfRuleAction = DorlaTor.Service.NetworkFiltering.NfRuleAction;
using NfProtocol = DorlaTor.Service.NetworkFiltering.NfProtocol;

namespace FirewallRules {
	public class FirewallRule {
		#region Properties

		private NfRuleAction action;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public NfRuleAction GetAction() => action;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public void SetAction(NfRuleAction value) => action = value;

		/// <summary>
		/// Holds a FirewallDirection value, left at that type's default until SetZone is called.
		/// </summary>
		private FirewallDirection zone;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public FirewallDirection GetZone() => zone;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public void SetZone(FirewallDirection value) => zone = value;

		/// <summary>
		/// Stored and returned by reference, not copied: writing into the array returned by
		/// GetLocalAddress, or into the array given to SetLocalAddress afterwards, changes this
		/// rule. Null until set, and its length is not checked against the mask or the remote
		/// address.
		/// </summary>
		private byte[] localAddress;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public byte[] GetLocalAddress() => localAddress;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public void SetLocalAddress(byte[] value) => localAddress = value;

		/// <summary>
		/// Same reference behaviour as localAddress: the caller's array becomes the rule's array.
		/// </summary>
		private byte[] remoteAddress;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public byte[] GetRemoteAddress() => remoteAddress;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public void SetRemoteAddress(byte[] value) => remoteAddress = value;

		/// <summary>
		/// One mask is kept for both addresses. Nothing here applies it or checks that its length
		/// matches either address array, and it is null until set.
		/// </summary>
		private byte[] mask;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public byte[] GetMask() => mask;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public void SetMask(byte[] value) => mask = value;

		private NfProtocol protocol;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public NfProtocol GetProtocol() => protocol;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public void SetProtocol(NfProtocol value) => protocol = value;

		/// <summary>
		/// ushort keeps values in 0 to 65535; a new rule holds 0 until SetLocalPort runs.
		/// </summary>
		private ushort localPort;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public ushort GetLocalPort() => localPort;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public void SetLocalPort(ushort value) => localPort = value;

		/// <summary>
		/// Same range and default as localPort.
		/// </summary>
		private ushort remotePort;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public ushort GetRemotePort() => remotePort;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public void SetRemotePort(ushort value) => remotePort = value;

		/// <summary>
		/// label and comment are free text with no length or null checks; both start as null.
		/// </summary>
		private string label;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public string GetLabel() => label;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public void SetLabel(string value) => label = value;

		private string comment;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public string GetComment() => comment;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public void SetComment(string value) => comment = value;

		#endregion

		#region Constructors

		/// <summary>
		/// Leaves every reference field null and every value field at its default, so a rule read
		/// before its setters run yields null arrays, null strings and port 0.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public FirewallRule() {
		}

		#endregion
	}
}
