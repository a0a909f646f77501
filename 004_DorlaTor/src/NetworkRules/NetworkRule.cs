/*
 * Describes one network rule as an immutable, serializable value: an id, priority, enabled flag
 * and inbound flag, mirrored local and remote sets of address, port range, mask, limit and
 * options, and primary and secondary state, timeout and counter. Only code in the same assembly
 * can build one, because the constructor is internal, and everyone else reads it through getters.
 * All fields are readonly, so a rule cannot change after construction, though the objects it
 * references may.
 */
using System;
using System.Net;
using System.Collections.ObjectModel;

namespace NetworkRules {
	/// <summary>
	/// Serializable marks every instance field, including the private readonly ones, for runtime
	/// serialization, so each field's type must also be serializable for a rule to serialize.
	/// </summary>
	[Serializable]
	public sealed class NetworkRule {
		/// <summary>
		/// Stored exactly as passed; the type never checks it for uniqueness.
		/// </summary>
		private readonly int id;
		/// <summary>
		/// Addresses are kept as given with no null check, so a rule may carry a null address and
		/// GetLocalAddress or GetRemoteAddress will return it.
		/// </summary>
		private readonly IPAddress localAddress;
		private readonly IPAddress remoteAddress;
		private readonly PortRange localPortRange;
		private readonly PortRange remotePortRange;
		/// <summary>
		/// Any int is accepted; no ordering or range is enforced here.
		/// </summary>
		private readonly int priority;
		/// <summary>
		/// ReadOnlyCollection only blocks changes made through this wrapper. If the constructor's
		/// caller keeps the list it wrapped, edits to that list still show through these masks.
		/// </summary>
		private readonly ReadOnlyCollection<byte> localMask;
		private readonly ReadOnlyCollection<byte> remoteMask;
		/// <summary>
		/// isInbound is a bool and direction below is a separate int; the two are stored
		/// independently and never checked against each other.
		/// </summary>
		private readonly bool isInbound;
		private readonly bool isEnabled;
		private readonly RangeLimit localLimit;
		private readonly OptionSet localOptions;
		private readonly RangeLimit remoteLimit;
		private readonly OptionSet remoteOptions;
		/// <summary>
		/// Plain int with no range check, unlike FirewallRule, which uses the NfProtocol type.
		/// </summary>
		private readonly int sourceProtocol;
		private readonly int direction;
		/// <summary>
		/// State, timeout and counter come as three parallel primary and secondary pairs, each
		/// value set and read independently.
		/// </summary>
		private readonly StateCode primaryState;
		private readonly StateCode secondaryState;
		private readonly TimeoutSpan primaryTimeout;
		private readonly TimeoutSpan secondaryTimeout;
		private readonly CounterValue primaryCounter;
		private readonly CounterValue secondaryCounter;

		/// <summary>
		/// Assigns each parameter to the field of the same name with no validation, conversion or
		/// copying. The assignment order differs from the parameter order but has no effect, since
		/// no assignment reads another field.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal NetworkRule(int id, IPAddress localAddress, IPAddress remoteAddress, PortRange localPortRange, PortRange remotePortRange, int priority, ReadOnlyCollection<byte> localMask, ReadOnlyCollection<byte> remoteMask, bool isInbound, bool isEnabled, RangeLimit localLimit, OptionSet localOptions, RangeLimit remoteLimit, OptionSet remoteOptions, int sourceProtocol, int direction, StateCode primaryState, StateCode secondaryState, TimeoutSpan primaryTimeout, TimeoutSpan secondaryTimeout, CounterValue primaryCounter, CounterValue secondaryCounter) {
			this.id = id;
			this.priority = priority;
			this.isInbound = isInbound;
			this.isEnabled = isEnabled;
			this.localAddress = localAddress;
			this.localPortRange = localPortRange;
			this.localMask = localMask;
			this.sourceProtocol = sourceProtocol;
			this.localLimit = localLimit;
			this.localOptions = localOptions;
			this.primaryState = primaryState;
			this.primaryCounter = primaryCounter;
			this.primaryTimeout = primaryTimeout;
			this.remoteAddress = remoteAddress;
			this.remotePortRange = remotePortRange;
			this.remoteMask = remoteMask;
			this.direction = direction;
			this.remoteLimit = remoteLimit;
			this.remoteOptions = remoteOptions;
			this.secondaryState = secondaryState;
			this.secondaryTimeout = secondaryTimeout;
			this.secondaryCounter = secondaryCounter;
		}

		/// <summary>
		/// None of the getters compute anything; each returns its readonly field, so repeated calls
		/// always give the same value or the same reference.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public int GetId() => id;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public IPAddress GetLocalAddress() => localAddress;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public IPAddress GetRemoteAddress() => remoteAddress;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public PortRange GetLocalPortRange() => localPortRange;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public PortRange GetRemotePortRange() => remotePortRange;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public int GetPriority() => priority;

		/// <summary>
		/// Returns the stored wrapper itself, so callers share it with the rule and with whoever
		/// supplied it.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public ReadOnlyCollection<byte> GetLocalMask() => localMask;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public ReadOnlyCollection<byte> GetRemoteMask() => remoteMask;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public bool GetIsInbound() => isInbound;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public bool GetIsEnabled() => isEnabled;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public RangeLimit GetLocalLimit() => localLimit;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public OptionSet GetLocalOptions() => localOptions;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public RangeLimit GetRemoteLimit() => remoteLimit;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public OptionSet GetRemoteOptions() => remoteOptions;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public int GetSourceProtocol() => sourceProtocol;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public int GetDirection() => direction;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public StateCode GetPrimaryState() => primaryState;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public StateCode GetSecondaryState() => secondaryState;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public TimeoutSpan GetPrimaryTimeout() => primaryTimeout;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public TimeoutSpan GetSecondaryTimeout() => secondaryTimeout;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public CounterValue GetPrimaryCounter() => primaryCounter;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public CounterValue GetSecondaryCounter() => secondaryCounter;
	}
}
