/*
 * WPF validation rule that passes a value only when its text can be parsed by
 * System.Net.Mail.MailAddress. Null, or text such as "abc" that makes the constructor throw, fails
 * with no error content.
 */
using System;
using System.Globalization;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

public class EmailAddressRule : ValidationRule
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	public override ValidationResult Validate(object value, CultureInfo cultureInfo)
	{
		if (value == null)
		{
			return new ValidationResult(false, null);
		}

		string text = value.ToString();
		try
		{
			MailAddress address = new MailAddress(text);
		}
		catch (Exception)
		{
			return new ValidationResult(false, null);
		}

		return new ValidationResult(true, null);
	}
}
