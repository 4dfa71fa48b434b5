/*
 * Modal dialog that gathers an ID and monitoring settings for a PC under contract, either blank
 * for adding or prefilled from an existing status for editing. The constructor lays out
 * label/control pairs in a two-column table, and the Save handler validates input before filling
 * DeviceId and Settings and closing with OK. Callers should read the results only after an OK
 * result.
 */
using Torvizo.Shared;

namespace Torvizo.Desktop;

// Finestrella per aggiungere o modificare un PC in contratto.
sealed class PcSettingsDialog : Form
{
    private readonly TextBox _id = new() { Width = 180 };
    private readonly TextBox _customer = new() { Width = 260 };
    private readonly CheckBox _active = new() { Text = "Attivo (guardiamolo)", Checked = true };
    private readonly NumericUpDown _offDays = new() { Minimum = 0, Maximum = 60, Width = 70 };
    private readonly TextBox _note = new() { Width = 260 };

    // Il risultato: ID e impostazioni da dare al cloud.
    public string DeviceId { get; private set; } = "";
    /// <summary>
    /// Stays at this default until Save succeeds; in edit mode it is not prefilled from the
    /// existing PC, so after Cancel it does not hold that PC's values.
    /// </summary>
    public HealthSettings Settings { get; private set; } = new("", true, 7, null);

    // null = aggiungi un PC nuovo; altrimenti modifica quello indicato.
    public PcSettingsDialog(HealthStatus? existing)
    {
        Text = existing is null ? "Aggiungi PC in contratto" : "Modifica PC in contratto";
        Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        if (existing is not null)
        {
            // The ID is shown formatted and locked, so editing cannot change which PC is targeted;
            // Save strips it back to digits.
            _id.Text = MainForm.FormatId(existing.DeviceId);
            _id.ReadOnly = true;
            _customer.Text = existing.Impostazioni.Cliente;
            _active.Checked = existing.Impostazioni.Attivo;
            // Clamped because a Value outside the control's 0–60 range would throw.
            _offDays.Value = Math.Clamp(existing.Impostazioni.GiorniSpento, 0, 60);
            _note.Text = existing.Impostazioni.Note ?? "";
        }

        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(14) };
        void AddRow(string label, Control control)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 10, 0) });
            layout.Controls.Add(control);
        }
        AddRow("ID del PC", _id);
        AddRow("Cliente", _customer);
        var days = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        days.Controls.Add(_offDays);
        days.Controls.Add(new Label { Text = "giorni (0 = mai; per i server metti 1)", AutoSize = true,
            ForeColor = Color.DimGray, Margin = new Padding(6, 6, 0, 0) });
        AddRow("Avvisa se spento da", days);
        AddRow("Note", _note);
        // An empty label fills the left column so the checkbox sits under the inputs.
        layout.Controls.Add(new Label());
        layout.Controls.Add(_active);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
        };
        var cancel = new Button { Text = "Annulla", AutoSize = true, DialogResult = DialogResult.Cancel };
        // None keeps Save from closing the form by itself, so invalid input leaves the dialog
        // open.
        var save = new Button { Text = "Salva", AutoSize = true, DialogResult = DialogResult.None };
        AcceptButton = save;
        CancelButton = cancel;
        // Il bottone gestisce la finestra da solo (non con DialogResult, che a volte si perde).
        save.Click += (_, _) =>
        {
            // Keeps only digits, so text such as "123 456 789" becomes "123456789" before
            // validation.
            string id = new(_id.Text.Where(char.IsDigit).ToArray());
            // A null result is treated as a missing name and blocks saving.
            string? customer = Limits.CleanText(_customer.Text, 80);
            if (!HealthLimits.ValidDeviceId(id))
            {
                MessageBox.Show(this, "L'ID deve avere 9 cifre (lo vedi nella finestra di Torvizo Helper sul PC del cliente).", Text);
                return;
            }
            if (customer is null) { MessageBox.Show(this, "Scrivi il nome del cliente.", Text); return; }
            DeviceId = id;
            // The note is limited to 300 characters and may be null.
            Settings = new HealthSettings(customer, _active.Checked, (int)_offDays.Value, Limits.CleanText(_note.Text, 300));
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        };
        buttons.Controls.Add(cancel);
        // With right-to-left flow, Cancel added first sits rightmost and Save appears to its left.
        buttons.Controls.Add(save);
        layout.Controls.Add(new Label());
        layout.Controls.Add(buttons);
        Controls.Add(layout);
    }
}
