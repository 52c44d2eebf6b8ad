/*
 * Attached behavior that runs a bindable command when the user double-clicks a Thumb, subscribing
 * on attach and unsubscribing on detach.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace TorneRex
{
	public class ThumbDoubleClickBehavior : Behavior<Thumb>
	{
		public static readonly DependencyProperty CommandProperty =
			DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(ThumbDoubleClickBehavior));

		public ICommand Command
		{
			get => (ICommand)GetValue(CommandProperty);
			set => SetValue(CommandProperty, value);
		}

		protected override void OnAttached()
		{
			base.OnAttached();
			AssociatedObject.MouseDoubleClick += OnMouseDoubleClick;
		}

		protected override void OnDetaching()
		{
			base.OnDetaching();
			AssociatedObject.MouseDoubleClick -= OnMouseDoubleClick;
		}

		private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// The command always receives null as its parameter, and it is skipped when unset or
			// when CanExecute(null) is false.
			if (Command != null && Command.CanExecute(null))
			{
				Command.Execute(null);
			}
		}
	}
}
