namespace Torvizo.Desktop;

/// <summary>Chiede il PIN che protegge le chiavi del tecnico (comandi, analisi).</summary>
internal sealed class PinDialog : SimpleDialog
{
    private readonly TextBox _pin = new() { Width = 260, UseSystemPasswordChar = true };
    private readonly TextBox _again = new() { Width = 260, UseSystemPasswordChar = true };

    private PinDialog(string title, string text, bool confirm) : base(title)
    {
        Icon = AppIcon.Value;
        AddText(text);
        AddText("PIN", bold: true);
        Add(_pin);
        if (confirm)
        {
            AddText("Ripeti il PIN", bold: true);
            Add(_again);
        }
        var ok = new Button { Text = "OK" };
        var cancel = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel };
        AddButtons(ok, cancel);
        AcceptButton = ok;
        CancelButton = cancel;
        ok.Click += (_, _) =>
        {
            // With confirm the PIN is new: at least 8 characters, typed the same twice.
            var problem = _pin.TextLength == 0 ? "Scrivi il PIN."
                : confirm && _pin.TextLength < 8 ? "Il PIN deve avere almeno 8 caratteri."
                : confirm && _pin.Text != _again.Text ? "I due PIN non sono uguali."
                : null;
            if (problem is not null)
            {
                MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                _pin.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };
    }

    /// <summary>Il PIN scritto, o null se si annulla.</summary>
    public static string? Ask(IWin32Window? owner, string title, string text, bool confirm = false)
    {
        using var dialog = new PinDialog(title, text, confirm);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._pin.Text : null;
    }
}
