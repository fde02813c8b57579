// Stand-in for the WPF-UI package: lets XAML write {ui:SymbolIcon Name}.
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup;

[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension(Symbol symbol) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon(symbol);
}
