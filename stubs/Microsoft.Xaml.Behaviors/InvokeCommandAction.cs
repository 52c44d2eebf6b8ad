// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served by NuGet here): InvokeCommandAction, which runs its Command
// with the event's args where PassEventArgsToCommand is set.
using System.Windows;
using System.Windows.Input;

namespace Microsoft.Xaml.Behaviors
{
    public sealed class InvokeCommandAction : TriggerAction
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(InvokeCommandAction), null);

        public ICommand? Command
        {
            get => (ICommand?)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public bool PassEventArgsToCommand { get; set; }

        protected override void Invoke(object? parameter)
        {
            var command = Command;
            if (command is null)
            {
                return;
            }

            // This stub has no CommandParameter or args converter, so the command gets the event
            // args or null; the library passes its CommandParameter first when one is set.
            object? commandParameter = PassEventArgsToCommand ? parameter : null;

            if (command.CanExecute(commandParameter))
            {
                command.Execute(commandParameter);
            }
        }

        protected override Freezable CreateInstanceCore() => new InvokeCommandAction();
    }
}
