/*
 * Pairs an integer session id with a native pointer value so both travel as one object. The values
 * can be given at construction or set later through the setter pair. Nothing here opens, checks or
 * frees whatever the pointer refers to.
 */
using System;

namespace ConnectionHandles {
	public sealed class ConnectionHandle {
		#region Fields

		private int sessionId;
		private IntPtr handle;

		#endregion

		#region Constructors

		/// <summary>
		/// Leaves sessionId at 0 and handle at IntPtr.Zero, the field defaults.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public ConnectionHandle() {
		}

		/// <summary>
		/// Goes through the public setters rather than the fields, so construction and later
		/// updates store values the same way.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public ConnectionHandle(int sessionId, IntPtr handle) {
			SetSessionId(sessionId);
			SetHandle(handle);
		}

		#endregion

		#region Properties

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public int GetSessionId() => sessionId;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public void SetSessionId(int value) => sessionId = value;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public IntPtr GetHandle() => handle;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public void SetHandle(IntPtr value) => handle = value;

		#endregion
	}
}
