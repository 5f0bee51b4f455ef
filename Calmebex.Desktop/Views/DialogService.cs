/*
 * Implements the dialog service with a single DialogWindow owned by the given window. Confirm
 * returns true only when the dialog result was set to true. Inform shows one close button. AskName
 * reveals a name field and returns its text, or null when the dialog is not confirmed.
 */
using System.Windows;
using Calmebex.Desktop.Services;

namespace Calmebex.Desktop.Views;

public sealed class DialogService(Window owner) : IDialogService
{
    public bool Confirm(string title, string message, string confirmLabel, string cancelLabel)
    {
        var dialog = DialogWindow.Create(owner, title, message, confirmLabel, cancelLabel);
        return dialog.ShowDialog() == true;
    }

    public void Inform(string title, string message, string closeLabel)
    {
        // The close label fills both buttons. The cancel button is then hidden, and this Loaded
        // handler runs after Create's, so focus moves from cancel to the remaining button.
        var dialog = DialogWindow.Create(owner, title, message, closeLabel, closeLabel);
        dialog.CancelButton.Visibility = Visibility.Collapsed;
        dialog.Loaded += (_, _) => dialog.ConfirmButton.Focus();
        dialog.ShowDialog();
    }

    public string? AskName(string current)
    {
        var dialog = DialogWindow.Create(owner,
            "Como prefere ser chamado?",
            "Pode ser seu nome ou um apelido. Usamos só para tornar a experiência mais próxima.",
            "Salvar",
            "Cancelar");
        dialog.NamePanel.Visibility = Visibility.Visible;
        dialog.NameInput.Text = current;
        dialog.NameInput.MaxLength = 80;
        dialog.Loaded += (_, _) =>
        {
            dialog.NameInput.Focus();
            dialog.NameInput.SelectAll();
        };
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }
}
