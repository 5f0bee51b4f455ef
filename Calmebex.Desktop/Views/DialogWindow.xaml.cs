/*
 * A modal dialog whose heading, message and button labels are set by Create, which also focuses
 * the cancel button when the dialog loads. Confirm_Click sets DialogResult to true, which closes
 * the dialog. Value exposes the name field's current text.
 */
using System.Windows;

namespace Calmebex.Desktop.Views;

public partial class DialogWindow : Window
{
    public DialogWindow()
    {
        InitializeComponent();
    }

    public string Value => NameInput.Text;

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    public static DialogWindow Create(Window owner, string title, string message, string confirm, string cancel)
    {
        var dialog = new DialogWindow { Owner = owner, Title = title };
        dialog.Heading.Text = title;
        dialog.Message.Text = message;
        dialog.ConfirmButton.Content = confirm;
        dialog.CancelButton.Content = cancel;
        dialog.Loaded += (_, _) => dialog.CancelButton.Focus();
        return dialog;
    }
}
