/*
 * Wraps one command argument so that it can be rendered with its real value for execution or
 * masked for logs, optionally with a prefix and quotes.
 */
namespace DorlaTor.Core.Extensions
{
    public class SecureString
    {
        /// <summary>
        /// With None, the value is never masked, and TryExecute builds no separate masked command
        /// line.
        /// </summary>
        public enum ObfuscationMode
        {
            None,
            Last4Chars,
            AllChars
        }

        private readonly ObfuscationMode _mode;
        private readonly string _originalString;
        private readonly bool _wrapWithQuotes;
        private readonly string _prefix;

        public SecureString(string originalString, ObfuscationMode mode = ObfuscationMode.None, bool wrapWithQuotes = true, string prefix = "")
        {
            _originalString = originalString;
            _mode = mode;
            _wrapWithQuotes = wrapWithQuotes;
            _prefix = prefix;
        }

        public string OriginalStringWithQuotes => AddQuotesAndPrefixIfRequired(_originalString);

        public string ObfuscatedString
        {
            get
            {
                switch (_mode)
                {
                    case ObfuscationMode.Last4Chars:
                        return AddQuotesAndPrefixIfRequired(
                            GetObfuscatedWithLast4Chars(_originalString));
                    // One star per character, so the length stays visible.
                    case ObfuscationMode.AllChars:
                        return AddQuotesAndPrefixIfRequired(
                            new string('*', _originalString.Length));
                    default:
                        return AddQuotesAndPrefixIfRequired(_originalString);
                }
            }
        }
       
        public ObfuscationMode Mode => _mode;

        /// <summary>
        /// Returns the real, unmasked value, the same as OriginalStringWithQuotes.
        /// </summary>
        public override string ToString() => AddQuotesAndPrefixIfRequired(_originalString);

        /// <summary>
        /// Strings of four characters or fewer stay fully visible, while "abcdefgh" becomes
        /// "****efgh".
        /// </summary>
        private string GetObfuscatedWithLast4Chars(string argString)
        {
            if (argString.Length <= 4)
                return argString;

            return new string('*', _originalString.Length - 4) + argString.Substring(argString.Length - 4, 4);
        }

        /// <summary>
        /// The prefix stays outside the quotes: prefix "--key=" with value "abc" gives --key="abc".
        /// Without quotes, the prefix is simply prepended.
        /// </summary>
        private string AddQuotesAndPrefixIfRequired(string str)
        {
            if (_wrapWithQuotes)
                return $"{_prefix}\"" + str + "\"";

            if (string.IsNullOrEmpty(_prefix))
                return str;

            return _prefix + str;
        }
    }
}
