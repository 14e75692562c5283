using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MultiSyncStudio;

/// <summary>Builds an ItemsRepeater element for each result row; elements are not recycled, since
/// every row is built for its own state.</summary>
public sealed partial class RowFactory : IElementFactory
{
    private readonly Func<Row, UIElement> _make;

    public RowFactory(Func<Row, UIElement> make) => _make = make;

    public UIElement GetElement(ElementFactoryGetArgs args) => _make((Row)args.Data);

    public void RecycleElement(ElementFactoryRecycleArgs args) { }
}
