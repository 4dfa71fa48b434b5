namespace Torvizo.Desktop;

/// <summary>La password dell'accesso non presidiato del PC remoto, chiesta al tecnico.</summary>
public sealed class UnattendedPasswordForm : SimpleDialog
{
    private readonly TextBox _password = new() { Width = 380, UseSystemPasswordChar = true };
    private readonly CheckBox _remember = new() { AutoSize = true, Text = "Ricorda la password su questo computer" };

    public string Password => _password.Text;
    public bool Remember => _remember.Checked;

    public UnattendedPasswordForm(string remoteId) : base("Accesso non presidiato")
    {
        AddText("Il PC " + MainForm.FormatId(remoteId) + " ha l'accesso non presidiato: con la sua password ti colleghi senza che il cliente debba accettare.");
        AddText("Password", bold: true);
        Add(_password);
        Add(_remember);

        var ok = new Button { Text = "Collegati" };
        var cancel = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel };
        AddButtons(ok, cancel);
        AcceptButton = ok;
        CancelButton = cancel;

        ok.Click += (_, _) =>
        {
            if (_password.Text.Length == 0)
            {
                _password.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };
    }
}
