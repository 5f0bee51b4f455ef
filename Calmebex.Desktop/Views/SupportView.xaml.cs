/*
 * Code-behind for the Support view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Calmebex.Desktop.Views;

public partial class SupportView : UserControl
{
    public SupportView()
    {
        InitializeComponent();
    }
}
