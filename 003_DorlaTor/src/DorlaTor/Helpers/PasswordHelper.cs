using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Helpers
{
	/// <summary>
	/// Makes a PasswordBox's password bindable: BoundPassword is set into the box, and the box's
	/// changes are written back to BoundPassword. The default is empty, so that a bound null
	/// (no password yet) is a change that hooks the box.
	/// </summary>
	public static class PasswordHelper
	{
		public static readonly DependencyProperty BoundPassword = DependencyProperty.RegisterAttached(
			"BoundPassword", typeof(string), typeof(PasswordHelper),
			new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged));

		public static string GetBoundPassword(DependencyObject d) => (string)d.GetValue(BoundPassword);

		public static void SetBoundPassword(DependencyObject d, string value) => d.SetValue(BoundPassword, value);

		private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (!(d is PasswordBox box))
				return;

			box.PasswordChanged -= OnPasswordChanged;
			var password = (string)e.NewValue ?? string.Empty;
			if (box.Password != password)
				box.Password = password;
			box.PasswordChanged += OnPasswordChanged;
		}

		private static void OnPasswordChanged(object sender, RoutedEventArgs e)
		{
			var box = (PasswordBox)sender;
			SetBoundPassword(box, box.Password);
		}
	}

	/// <summary>
	/// Whether a text box's watermark (its hint text) shows; styles read it.
	/// </summary>
	public static class Watermark
	{
		public static readonly DependencyProperty VisibilityProperty = DependencyProperty.RegisterAttached(
			"Visibility", typeof(Visibility), typeof(Watermark), new FrameworkPropertyMetadata(Visibility.Visible));

		public static Visibility GetVisibility(DependencyObject d) => (Visibility)d.GetValue(VisibilityProperty);

		public static void SetVisibility(DependencyObject d, Visibility value) => d.SetValue(VisibilityProperty, value);
	}
}
