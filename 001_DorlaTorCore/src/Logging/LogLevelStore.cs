/*
 * Keeps two logging settings, a baseline severity and an extensive-trace expiry, in one protected
 * JSON file under the program data directory. Each public method takes one lock and loads, changes
 * and saves the whole LogState, so updating one field keeps the other intact. Loading turns an
 * unreadable, empty or missing file into defaults, and saving logs failures instead of throwing,
 * so the read and write methods pass no storage errors on. Reads validate or parse the stored text
 * and answer null when it is absent or unusable.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using NLog;
using Perimeter81.CrossSolution.Logging;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Storage;

namespace DorlaTor.Core.Logging
{
    // Persists the core log level and the extensive-trace expiry in an encrypted sidecar file.
    public class LogLevelStore : ILogLevelStore
    {
        private const string LogStateFileName = "log-state.json";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly FileStorage<LogState> _storage;
        /// <summary>
        /// Serializes the load-change-save cycles; without it two writers changing different fields
        /// could each save a stale copy and drop the other's change.
        /// </summary>
        private readonly object _stateLock = new object();

        public LogLevelStore()
        {
            var programDataDir = DorlaTorProcess.GetProgramDataDirectory();
            var logStatePath = Path.Combine(programDataDir, LogStateFileName);

            _storage = FileStorage<LogState>.ForFile(logStatePath);
            _storage.IsBackupEnabled = true;
        }

        public string Read()
        {
            lock (_stateLock)
            {
                var baseline = LoadState().Baseline;
                // Write stores any string unchecked, so validation happens here: a stored but
                // unknown severity is reported as null, the same as having no setting.
                if (baseline != null && !NLogSettingsApplier.IsValidSeverity(baseline))
                {
                    _logger.Warn("Ignoring invalid persisted log level '{Severity}'; using definition default.", baseline);
                    return null;
                }
                return baseline;
            }
        }

        public void Write(string severity)
        {
            lock (_stateLock)
            {
                var state = LoadState();
                state.Baseline = severity;
                SaveState(state);
            }
        }

        public DateTime? ReadExtensiveTraceUntilUtc()
        {
            lock (_stateLock)
            {
                return ParseUntilUtc(LoadState().ExtensiveTraceUntilUtc);
            }
        }

        public void WriteExtensiveTraceUntilUtc(DateTime untilUtc)
        {
            lock (_stateLock)
            {
                var state = LoadState();
                // Normalized to UTC and written in the round-trip "o" format, which ends in Z, so
                // ParseUntilUtc reads it back as a Utc value.
                state.ExtensiveTraceUntilUtc = untilUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
                SaveState(state);
            }
        }

        public void ClearExtensiveTraceUntilUtc()
        {
            lock (_stateLock)
            {
                var state = LoadState();
                // Nothing stored means nothing to clear, so the file is not rewritten.
                if (state.ExtensiveTraceUntilUtc == null)
                {
                    return;
                }

                state.ExtensiveTraceUntilUtc = null;
                SaveState(state);
            }
        }

        private LogState LoadState()
        {
            try
            {
                var storedContent = _storage.LoadEncrypted();
                if (string.IsNullOrWhiteSpace(storedContent))
                {
                    return new LogState();
                }

                // The stored text is trimmed before unprotecting; a JSON literal null deserializes
                // to null and is replaced by defaults.
                var json = StringProtection.Unprotect(storedContent.Trim());
                return JsonConvert.DeserializeObject<LogState>(json) ?? new LogState();
            }
            catch (Exception ex)
            {
                // Any failure here, such as a missing file, an unprotect error or bad JSON, yields
                // defaults; a later save then rewrites the file from those defaults plus the one
                // changed field.
                _logger.Trace(ex, "No readable log-state file; using defaults.");
                return new LogState();
            }
        }

        private void SaveState(LogState state)
        {
            try
            {
                var json = JsonConvert.SerializeObject(state);
                _storage.Save(StringProtection.Protect(json), true);
            }
            catch (Exception ex)
            {
                // Only logged, so a failed save leaves callers unaware and the next load returns
                // whatever was last stored.
                _logger.Warn(ex, "Failed to persist log-state file.");
            }
        }

        private DateTime? ParseUntilUtc(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }

            // RoundtripKind keeps the "Z" suffix we emit, so parsing yields a Utc value; the
            // ToUniversalTime below is defensive against a persisted local-kind timestamp.
            if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var untilUtc))
            {
                _logger.Warn("Ignoring malformed extensive-trace expiry '{Value}'; window not re-armed.", raw);
                return null;
            }

            return untilUtc.ToUniversalTime();
        }
    }

    // Plain POCO serialized with Newtonsoft.Json.
    public class LogState
    {
        public string Baseline { get; set; }

        // ISO 8601 round-trip UTC timestamp.
        public string ExtensiveTraceUntilUtc { get; set; }
    }
}
