using Microsoft.UI.Xaml;

namespace MultiSyncStudio;

/// <summary>One page of the window: its content and a redraw from the Core's current state.</summary>
public interface IPage
{
    FrameworkElement Root { get; }
    void Refresh();
}
