/*
 * Converts a set of app start reason flags to and from one command-line token: "-startReason:"
 * followed by comma-separated enum names. Parse finds the first such token, ignoring case, and ORs
 * together each name that parses. Compose writes the name of each set flag except Unknown, in the
 * order the enum lists its values.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Core.InterProcCommunication
{
    public class AppStartReasonCmdArg
    {
        /// <summary>
        /// The capture stops at the first whitespace, so names must be joined by commas with no
        /// spaces; for example "app.exe -startReason:A,B -x" captures "A,B".
        /// </summary>
        private static Regex StartReasonRegex = new Regex(@"-startReason:(\S+)", RegexOptions.IgnoreCase);
        private const char Delim = ',';
        private const string CmdArgPrefix = "-startReason:";

        public static AppStartReasons Parse(string cmdLine)
        {
            if (string.IsNullOrWhiteSpace(cmdLine))
            {
                throw new ArgumentException("Null or empty cmdLine", nameof(cmdLine));
            }

            var match = StartReasonRegex.Match(cmdLine);
            if (!match.Success || match.Groups.Count <= 0)
            {
                return AppStartReasons.Unknown;
            }

            var res = AppStartReasons.Unknown;
            foreach (var reason in match.Groups[1].Value.Split(Delim))
            {
                // Names that do not parse are skipped without error, so "A,junk" gives just A.
                // Enum.TryParse also accepts numeric text.
                if (System.Enum.TryParse(reason, true, out AppStartReasons parsedReason))
                {
                    res |= parsedReason;
                }
            }

            return res;
        }

        public static string Compose(AppStartReasons reasons)
        {
            var sb = new StringBuilder();
            if (reasons != AppStartReasons.Unknown)
            {
                foreach (var someReason in Enum.GetValues(typeof(AppStartReasons)).OfType<AppStartReasons>())
                {
                    if (someReason == AppStartReasons.Unknown)
                    {
                        continue;
                    }

                    // HasFlag checks every bit of someReason, so a value that combines several
                    // flags is written only when all of its bits are set.
                    if (reasons.HasFlag(someReason))
                    {
                        var name = Enum.GetName(typeof(AppStartReasons), someReason);
                        sb.Append(name).Append(Delim);
                    }
                }

                if (sb.Length > 0)
                {
                    sb.Remove(sb.Length - 1, 1); // Remove last delim
                }
            }

            // When no flag is written the result is the bare prefix. Parse reads that back as
            // Unknown, because \S+ needs at least one character.
            return $"{CmdArgPrefix}{sb}";
        }
    }
}
