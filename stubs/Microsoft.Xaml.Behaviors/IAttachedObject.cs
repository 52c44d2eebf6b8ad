// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served by NuGet here): what behaviors, triggers and actions share,
// being attached to one element at a time.
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public interface IAttachedObject
    {
        DependencyObject? AssociatedObject { get; }

        void Attach(DependencyObject dependencyObject);

        void Detach();
    }
}
