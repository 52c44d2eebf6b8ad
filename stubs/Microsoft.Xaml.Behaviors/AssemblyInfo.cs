// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served by NuGet here): the XAML namespace its views use.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]
