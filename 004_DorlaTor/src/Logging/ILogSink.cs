/*
 * Defines a log target taking either one message object or named properties.
 */
using System.Collections.Generic;

namespace Logging {
	public interface ILogSink {
		#region Methods

		void Log(object message);

		void Log(IDictionary<string, object> properties);

		#endregion
	}
}
