// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served by NuGet here): Behavior and Behavior<T>,
// which get OnAttached/OnDetaching when Interaction.Behaviors attaches them to an element.
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior : Animatable, IAttachedObject
    {
        private DependencyObject? _associatedObject;

        DependencyObject? IAttachedObject.AssociatedObject => _associatedObject;

        protected DependencyObject? AssociatedObject => _associatedObject;

        public void Attach(DependencyObject dependencyObject)
        {
            if (ReferenceEquals(dependencyObject, _associatedObject))
            {
                return;
            }
            if (_associatedObject is not null)
            {
                throw new InvalidOperationException("A behavior is attached to one element only.");
            }

            _associatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            if (_associatedObject is null)
            {
                return;
            }

            OnDetaching();
            _associatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType())!;
    }

    public abstract class Behavior<T> : Behavior
        where T : DependencyObject
    {
        /// <summary>
        /// This stub does no type check in Attach, so an element that is not a T is accepted and
        /// only fails with an InvalidCastException when this property is read, unlike the library,
        /// whose Attach throws at once.
        /// </summary>
        protected new T AssociatedObject => (T)base.AssociatedObject!;
    }
}
