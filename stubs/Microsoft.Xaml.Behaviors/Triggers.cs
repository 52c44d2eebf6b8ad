// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served by NuGet here): TriggerBase and TriggerAction,
// and EventTrigger, which invokes its actions with the args of the named event of its element.
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class TriggerAction : Animatable, IAttachedObject
    {
        private DependencyObject? _associatedObject;

        DependencyObject? IAttachedObject.AssociatedObject => _associatedObject;

        protected DependencyObject? AssociatedObject => _associatedObject;

        public void Attach(DependencyObject dependencyObject)
        {
            // This stub just replaces the element, with no OnAttached or OnDetaching hooks,
            // whereas the library throws when one action is attached to a second element.
            _associatedObject = dependencyObject;
        }

        public void Detach()
        {
            _associatedObject = null;
        }

        internal void CallInvoke(object? parameter)
        {
            // This stub has no IsEnabled check, so the action runs whenever it is attached; the
            // library skips an action whose IsEnabled is false.
            if (_associatedObject is not null)
            {
                Invoke(parameter);
            }
        }

        protected abstract void Invoke(object? parameter);

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType())!;
    }

    [ContentProperty("Actions")]
    public abstract class TriggerBase : Animatable, IAttachedObject
    {
        private static readonly DependencyPropertyKey ActionsPropertyKey =
            DependencyProperty.RegisterReadOnly("Actions", typeof(TriggerActionCollection), typeof(TriggerBase), new FrameworkPropertyMetadata());

        public static readonly DependencyProperty ActionsProperty = ActionsPropertyKey.DependencyProperty;

        private DependencyObject? _associatedObject;

        protected TriggerBase()
        {
            // Set as a value of this trigger, so the actions' bindings inherit through it.
            SetValue(ActionsPropertyKey, new TriggerActionCollection());
        }

        public TriggerActionCollection Actions => (TriggerActionCollection)GetValue(ActionsProperty);

        DependencyObject? IAttachedObject.AssociatedObject => _associatedObject;

        protected DependencyObject? AssociatedObject => _associatedObject;

        public void Attach(DependencyObject dependencyObject)
        {
            if (ReferenceEquals(dependencyObject, _associatedObject))
            {
                return;
            }

            Detach();
            _associatedObject = dependencyObject;
            Actions.Attach(dependencyObject);
            OnAttached();
        }

        public void Detach()
        {
            if (_associatedObject is null)
            {
                return;
            }

            OnDetaching();
            Actions.Detach();
            _associatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected void InvokeActions(object? parameter)
        {
            foreach (TriggerAction action in Actions)
            {
                action.CallInvoke(parameter);
            }
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType())!;
    }

    public class EventTrigger : TriggerBase
    {
        public static readonly DependencyProperty EventNameProperty =
            DependencyProperty.Register(nameof(EventName), typeof(string), typeof(EventTrigger),
                new FrameworkPropertyMetadata("Loaded", OnEventNameChanged));

        private static readonly MethodInfo OnEventMethod =
            typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic)!;

        private EventInfo? _event;
        private Delegate? _handler;

        public string EventName
        {
            get => (string)GetValue(EventNameProperty);
            set => SetValue(EventNameProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            Subscribe();
        }

        protected override void OnDetaching()
        {
            Unsubscribe();
            base.OnDetaching();
        }

        private static void OnEventNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var trigger = (EventTrigger)d;
            trigger.Unsubscribe();
            trigger.Subscribe();
        }

        private void Subscribe()
        {
            // This stub only listens to the associated element, unlike the library, whose
            // SourceObject and SourceName can point the trigger at another element.
            var source = AssociatedObject;
            if (source is null || string.IsNullOrEmpty(EventName))
            {
                return;
            }

            _event = source.GetType().GetEvent(EventName)
                ?? throw new ArgumentException($"{source.GetType().Name} has no event {EventName}.");
            // (object, EventArgs) takes any event of the usual form, e.g. DragEventHandler.
            _handler = Delegate.CreateDelegate(_event.EventHandlerType!, this, OnEventMethod);
            _event.AddEventHandler(source, _handler);
        }

        private void Unsubscribe()
        {
            var source = AssociatedObject;
            if (source is not null && _event is not null && _handler is not null)
            {
                _event.RemoveEventHandler(source, _handler);
            }
            _event = null;
            _handler = null;
        }

        private void OnEvent(object? sender, EventArgs eventArgs)
        {
            InvokeActions(eventArgs);
        }
    }
}
