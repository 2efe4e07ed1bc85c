using global::Windows.ApplicationModel.Core;
using global::Windows.UI.Core;

namespace TalriRel.Windows;

/// <summary>
/// The application view a Miracast session shows its connections in. It is made on the WPF
/// dispatcher thread and closes its window when disposed.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.18362")]
internal sealed class MiracastView : IDisposable
{
    public CoreApplicationView View { get; } = CoreApplication.CreateNewView();

    public void Dispose() =>
        _ = View.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => View.CoreWindow.Close());
}
