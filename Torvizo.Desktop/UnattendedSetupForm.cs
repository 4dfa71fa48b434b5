using System.Security.Cryptography;
using Torvizo.Shared;

namespace Torvizo.Desktop;

// Accende o spegne l'accesso non presidiato e ne imposta la password (solo amministratori). Si
// conservano sale, iterazioni e chiave derivata, mai la password; poi si installa o si riavvia il
// servizio, che legge la configurazione nuova.
sealed class UnattendedSetupForm : Form
{
    private readonly CheckBox _enabled = new() { Text = "Consenti al tecnico di collegarsi senza conferma", AutoSize = true };
    private readonly TextBox _password = new() { Width = 260, UseSystemPasswordChar = true };
    private readonly TextBox _confirm = new() { Width = 260, UseSystemPasswordChar = true };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = Color.DimGray };
    private readonly UnattendedConfig _config;

    public UnattendedSetupForm()
    {
        Text = "Accesso non presidiato - " + AppEdition.Name;
        Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _config = UnattendedConfig.Load() ?? new UnattendedConfig();
        _enabled.Checked = _config.Enabled;
        _status.Text = _config.Key is null
            ? "Scegli una password di almeno 12 caratteri: il tecnico la userà per collegarsi."
            : "Lascia vuota la password per tenere quella attuale." + (_config.Id is { } id ? " ID del PC: " + MainForm.FormatId(id) : "");

        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(14) };
        layout.Controls.Add(_enabled);
        layout.SetColumnSpan(_enabled, 2);
        layout.Controls.Add(new Label { Text = "Password", AutoSize = true, Margin = new Padding(0, 8, 10, 0) });
        layout.Controls.Add(_password);
        layout.Controls.Add(new Label { Text = "Ripeti la password", AutoSize = true, Margin = new Padding(0, 8, 10, 0) });
        layout.Controls.Add(_confirm);
        layout.Controls.Add(_status);
        layout.SetColumnSpan(_status, 2);

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        var cancel = new Button { Text = "Chiudi", AutoSize = true, DialogResult = DialogResult.Cancel };
        cancel.Click += (_, _) => Close();
        var save = new Button { Text = "Salva", AutoSize = true };
        save.Click += async (_, _) => { save.Enabled = false; await SaveAsync(); save.Enabled = true; };
        AcceptButton = save;
        CancelButton = cancel;
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(save);
        layout.Controls.Add(buttons);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
    }

    private async Task SaveAsync()
    {
        var password = _password.Text;
        if (_enabled.Checked && (password.Length > 0 || _config.Key is null))
        {
            // Le stesse regole del server: il rifiuto è lo stesso.
            if (UnattendedCrypto.CheckPassword(password) is { } problem) { ShowStatus(problem, true); return; }
            if (password != _confirm.Text) { ShowStatus("Le due password non coincidono.", true); return; }
            ShowStatus("Preparazione della chiave...", false);
            _config.Salt = RandomNumberGenerator.GetBytes(16);
            _config.Iterations = UnattendedCrypto.DefaultIterations;
            _config.Key = await Task.Run(() => UnattendedCrypto.DeriveKey(password, _config.Salt, _config.Iterations));
        }
        _config.Enabled = _enabled.Checked;
        try
        {
            _config.Save();
            ShowStatus("Configurazione salvata. Avvio del servizio...", false);
            await Task.Run(() => ServiceSetup.Install(Application.ExecutablePath));
            ShowStatus(_config.Enabled ? "Accesso non presidiato attivo." : "Accesso non presidiato disattivato.", false);
        }
        catch (Exception ex) { ShowStatus("Non riuscito: " + ex.Message, true); }
        _password.Text = _confirm.Text = "";
    }

    private void ShowStatus(string text, bool error)
    {
        _status.Text = text;
        _status.ForeColor = error ? Color.Firebrick : Color.DimGray;
    }
}
