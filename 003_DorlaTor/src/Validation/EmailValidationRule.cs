/*
 * WPF validation rule that passes a value when its string form parses as a
 * System.Net.Mail.MailAddress and fails it otherwise; null fails at once.
 */
using System;
using System.Globalization;
using System.Net.Mail;
using System.Windows.Controls;
using System.Runtime.CompilerServices;

namespace DorlaTor
{
    /// <summary>
    /// Validates Email address
    /// </summary>
    public class EmailValidationRule : ValidationRule
    {
        #region Methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(false, null);
            }

            string address = value.ToString();

            try
            {
                // The constructor throws on a malformed address and the object itself is
                // discarded, so only parsing matters. Any exception type counts as invalid, no
                // error text is returned, and a form with a display name in angle brackets also
                // passes.
                var emailAddress = new MailAddress(address);
            }
            catch (Exception)
            {
                return new ValidationResult(false, null);
            }

            return new ValidationResult(true, null);
        }

        #endregion
    }
}
