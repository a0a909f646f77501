// Stand-in for the Blend SDK's Microsoft.Expression.Interactivity.Core.ActionCommand (not served
// by any registry): a command that runs the action it was given and can always execute.
using System;
using System.Windows.Input;

namespace Microsoft.Expression.Interactivity.Core
{
	public sealed class ActionCommand : ICommand
	{
		private readonly Action<object> action;

		public ActionCommand(Action action)
		{
			this.action = _ => action();
		}

		public ActionCommand(Action<object> objectAction)
		{
			action = objectAction;
		}

		public event EventHandler CanExecuteChanged { add { } remove { } }

		public bool CanExecute(object parameter) => true;

		public void Execute(object parameter) => action?.Invoke(parameter);
	}
}
