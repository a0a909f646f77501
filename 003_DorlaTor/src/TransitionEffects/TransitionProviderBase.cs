/*
 * Abstract base whose subclasses build a transition effect from the old content, the new content
 * and a target element.
 */
using System.Windows;

namespace TransitionEffects
{
	public abstract class TransitionProviderBase
	{
		public abstract Microsoft.Expression.Media.Effects.TransitionEffect CreateTransition(object oldContent, object newContent, DependencyObject target);
	}
}
