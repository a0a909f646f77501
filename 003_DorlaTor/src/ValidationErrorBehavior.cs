/*
 * Attaches to a UI element and collects the validation errors that bubble up from its descendants
 * through Validation.ErrorEvent. It mirrors whether any remain into the attached HasNoValErrors
 * property on that element. OnAttached and OnDetaching add and remove one shared handler, and
 * OnValidationError keeps the list and writes the property.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

public class ValidationErrorBehavior : Behavior<UIElement>
{
	private readonly List<ValidationError> validationErrors;

	private RoutedEventHandler validationErrorHandler;

	/// <summary>
	/// Registered with a default of false. Because it is written only when the error count crosses
	/// zero, it stays false until at least one error has been added and then all have been removed.
	/// </summary>
	public static readonly DependencyProperty HasNoValErrorsProperty;

	[MethodImpl(MethodImplOptions.NoInlining)]
	static ValidationErrorBehavior()
	{
		HasNoValErrorsProperty = DependencyProperty.RegisterAttached("HasNoValErrors", typeof(bool), typeof(ValidationErrorBehavior), new FrameworkPropertyMetadata(false));
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static bool GetHasNoValErrors(DependencyObject obj)
	{
		return (bool)obj.GetValue(HasNoValErrorsProperty);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static void SetHasNoValErrors(DependencyObject obj, bool val)
	{
		obj.SetValue(HasNoValErrorsProperty, val);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void OnAttached()
	{
		// The delegate is kept in a field so that OnDetaching removes the same instance that was
		// added.
		validationErrorHandler = OnValidationError;
		AssociatedObject.AddHandler(Validation.ErrorEvent, validationErrorHandler);
		base.OnAttached();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void OnDetaching()
	{
		AssociatedObject.RemoveHandler(Validation.ErrorEvent, validationErrorHandler);
		base.OnDetaching();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnValidationError(object sender, RoutedEventArgs args)
	{
		ValidationErrorEventArgs e = args as ValidationErrorEventArgs;
		if (e == null)
		{
			// Only ValidationErrorEventArgs are handled; any other args throw.
			throw new Exception("Unexpected event args");
		}

		// Comparing the counts before and after means only changes from 0 to 1 and from 1 to 0
		// write the property. Adding two errors writes false once, removing one leaves it
		// unchanged, and removing the last writes true.
		bool hadErrors = validationErrors.Count > 0;
		switch (e.Action)
		{
		case ValidationErrorEventAction.Added:
			validationErrors.Add(e.Error);
			break;

		case ValidationErrorEventAction.Removed:
			// Removes every stored copy of this error, so duplicates of the same error are
			// cleared together.
			validationErrors.RemoveAll(delegate(ValidationError err)
			{
				return object.ReferenceEquals(err, e.Error);
			});
			break;
		}

		bool hasErrors = validationErrors.Count > 0;
		if (hasErrors != hadErrors)
		{
			SetHasNoValErrors(AssociatedObject, !hasErrors);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public ValidationErrorBehavior()
	{
		validationErrors = new List<ValidationError>();
	}
}
