using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace MultiSyncStudio;

/// <summary>
/// The start that the XAML compiler would otherwise generate: the app has no .xaml file, so the
/// controls' resources and type metadata are wired up here, and Main starts the application.
/// </summary>
public partial class App : IXamlMetadataProvider
{
    private XamlControlsXamlMetaDataProvider? _provider;
    private XamlControlsXamlMetaDataProvider Provider => _provider ??= new();

    private void InitializeComponent() =>
        Resources.MergedDictionaries.Add(new XamlControlsResources());

    public IXamlType GetXamlType(Type type) => Provider.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => Provider.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => Provider.GetXmlnsDefinitions();

    [STAThread]
    private static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            // Awaits in the pages resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
    }
}
