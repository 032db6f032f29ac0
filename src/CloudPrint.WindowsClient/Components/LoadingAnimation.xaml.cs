using System.Windows.Controls;

namespace CloudPrint.WindowsClient.Components;

/// <summary>
/// Interaction logic for LoadingAnimation.xaml
/// </summary>
public partial class LoadingAnimation : UserControl
{
    /// <summary>
    /// Spinning icon; the XAML rotates it a full turn every second for as long as it is loaded.
    /// </summary>
    public LoadingAnimation()
    {
        InitializeComponent();
    }
}
