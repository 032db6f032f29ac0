using System.Windows.Controls;

namespace CloudPrint.WindowsClient.Pages;

/// <summary>
/// Interaction logic for Loading.xaml
/// </summary>
public partial class Loading : Page
{
    /// <summary>
    /// Page shown while content loads; it has no logic of its own.
    /// </summary>
    public Loading()
    {
        InitializeComponent();
    }
}
