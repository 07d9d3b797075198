namespace Deadeye.ViewModels;

/// <summary>The pages whose view models use WPF types; the tests leave this file out.</summary>
public sealed partial class MainViewModel
{
    public CustomizeViewModel Customize { get; } = new(copyToClipboard: System.Windows.Clipboard.SetText);
}
