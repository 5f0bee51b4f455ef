/*
 * Code-behind for the main window; it only loads its XAML layout.
 */
using System.Windows;

namespace Calmebex.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
