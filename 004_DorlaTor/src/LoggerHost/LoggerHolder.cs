/*
 * Keeps one process-wide log sink behind static accessors. It starts with a sink that discards
 * everything, so code can log before a real sink is installed. SetLogger replaces that sink after
 * a null check.
 */
using System.Collections.Generic;
using Logging;

namespace LoggerHost {
	internal class LoggerHolder {
		#region Properties

		/// <summary>
		/// Shared by all callers through GetLogger; reads and writes are plain static field access
		/// with no locking.
		/// </summary>
		private static ILogSink logger;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public static ILogSink GetLogger() => logger;

		/// <summary>
		/// Private, so the null check in SetLogger is the only way to change the sink from outside.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		private static void AssignLogger(ILogSink value) => logger = value;

		#endregion

		#region Constructors

		/// <summary>
		/// Private constructor: the class is used only through its static members.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private LoggerHolder() {
		}

		#endregion

		#region Methods

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static void SetLogger(ILogSink value) {
			if (value == null) {
				ArgumentGuard.ThrowArgumentNull("logger");
			}

			AssignLogger(value);
		}

		#endregion

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static LoggerHolder() {
			logger = new NullLogger();
		}

		/// <summary>
		/// Both overloads ignore their argument, so anything logged before SetLogger is dropped.
		/// </summary>
		private class NullLogger : ILogSink {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			public NullLogger() {
			}

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			public void Log(object message) {
			}

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			public void Log(IDictionary<string, object> properties) {
			}
		}
	}
}
