// Stand-in for the Xceed.Wpf.Toolkit package (not served here): maps this library to the toolkit's XAML namespace.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
