/*
 * Builds a topmost dialog that asks whether a viewer may control this computer, and returns Yes
 * only when Accept itself is activated. Reject, Enter, Escape and the countdown reaching zero all
 * end with No. The constructor lays out the labels, the countdown label and the buttons in one
 * auto-sizing panel, and wires up a one-second timer. That timer starts only when the form is
 * first shown and is disposed when the form closes. The wording and colour of the second label
 * depend on whether a technician name was supplied, and the closing advice depends on whether
 * support was requested from this computer.
 */
using System.Drawing;
using System.Windows.Forms;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// Asks the person at the computer whether to allow a technician to take over.
/// There is always a countdown: nobody walks away leaving their screen open
/// to anyone, even if they missed the request.
/// </summary>
public sealed class ConsentForm : Form
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly Label _countdown = new() { AutoSize = true, ForeColor = Color.DimGray };
    private int _secondsLeft;

    public string SessionId { get; }

    public ConsentForm(string sessionId, string viewerId, string? technicianName, int timeoutSeconds, bool supportRequested)
    {
        SessionId = sessionId;
        // The timeout is forced into 5–120 seconds: 300 becomes 120, and 0 or a negative value
        // becomes 5, so the countdown never starts at zero.
        _secondsLeft = Math.Clamp(timeoutSeconds, 5, 120);

        Text = "Richiesta di assistenza - " + AppEdition.Name;
        Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var asks = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            MaximumSize = new Size(460, 0),
            Text = HostSession.Describe(viewerId, technicianName) + " chiede di controllare questo computer.",
        };

        // A null technicianName is the unverified case and gets red warning text; any name gets
        // green verified text. Both show the formatted viewer ID.
        var who = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = technicianName is null ? Color.Firebrick : Color.FromArgb(21, 128, 61),
            Text = technicianName is null
                ? "Attenzione: non è un tecnico verificato (ID " + MainForm.FormatId(viewerId) + ")."
                : "Tecnico verificato da Torvizo (ID " + MainForm.FormatId(viewerId) + ").",
        };

        var details = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            Text = "Se accetti potrà vedere lo schermo, usare mouse e tastiera, scambiare testo copiato (appunti) e file (quelli che ti manda vanno in Download\\Torvizo Helper; quelli che prende li vedi nella fascia rossa). Potrai interrompere quando vuoi con il pulsante \"Interrompi\" in alto sullo schermo.\n\n"
                + (supportRequested
                    ? "Hai chiesto assistenza da questo computer: se il nome del tecnico è quello atteso, puoi accettare."
                    : "Accetta solo se hai chiesto tu assistenza e conosci chi si sta collegando."),
        };

        var accept = new Button { AutoSize = true, Text = "Accetta", DialogResult = DialogResult.Yes, Padding = new Padding(12, 2, 12, 2) };
        var reject = new Button { AutoSize = true, Text = "Rifiuta", DialogResult = DialogResult.No, Padding = new Padding(12, 2, 12, 2) };
        // Enter and Escape both map to Reject, so only activating Accept itself yields Yes.
        AcceptButton = CancelButton = reject;
        accept.Click += (_, _) => { DialogResult = DialogResult.Yes; Close(); };
        reject.Click += (_, _) => { DialogResult = DialogResult.No; Close(); };

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 12, 0, 0) };
        buttons.Controls.Add(accept);
        buttons.Controls.Add(reject);

        // FlowLayoutPanel sizes itself from what it really needs, so everything
        // fits whatever the font size or the number of lines in the message.
        var body = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(20),
        };
        body.Controls.AddRange(new Control[] { asks, who, details, _countdown, buttons });
        foreach (Control control in body.Controls)
            control.Margin = new Padding(0, 0, 0, 8);
        Controls.Add(body);

        // Reject gets the focus: if someone were simply typing at that moment,
        // Enter must not accept the connection by accident.
        reject.TabIndex = 0; accept.TabIndex = 1;
        ActiveControl = reject;

        UpdateCountdown();
        // Each tick lowers the count and refreshes the label; starting from 5, the fifth tick
        // reaches 0 and closes the form with No.
        _timer.Tick += (_, _) =>
        {
            _secondsLeft--;
            UpdateCountdown();
            if (_secondsLeft <= 0)
            {
                DialogResult = DialogResult.No;
                Close();
            }
        };
        // The timer starts here rather than in the constructor, so time counts only once the
        // dialog is on screen; focus is put back on Reject at the same moment.
        Shown += (_, _) =>
        {
            Activate();
            reject.Select();
            _timer.Start();
        };
    }

    private void UpdateCountdown()
    {
        _countdown.Text = $"Senza risposta la richiesta verrà rifiutata tra {_secondsLeft} secondi.";
    }

    /// <summary>
    /// Disposing the timer on close stops any further ticks from running against a closed form.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _timer.Dispose();
        base.OnFormClosed(e);
    }
}
