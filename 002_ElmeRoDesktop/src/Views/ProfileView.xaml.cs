using System.Windows.Controls;

namespace ElmeRo.Desktop.Views;

public partial class ProfileView : UserControl
{
    /// <summary>
    /// Code-behind only loads the markup.
    /// </summary>
    public ProfileView()
    {
        InitializeComponent();
    }
}
