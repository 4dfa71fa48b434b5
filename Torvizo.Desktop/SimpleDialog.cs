/*
 * Provides a base for small dialogs built in code, plus two dialogs built on it. One collects a
 * name, a problem description and an optional email for an assistance request; the other sets or
 * removes a technician code. The base constructor fixes the form style and places a single
 * top-down, auto-sizing panel. Subclasses then call AddText, Add and AddButtons in display order,
 * since each call appends to that panel. When the form loads, FitBody gives the panel a minimum
 * height taken from its lowest child, and each dialog closes itself from click handlers that set
 * DialogResult after its own checks.
 */
using System.Drawing;
using System.Windows.Forms;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// Small dialog built in code: a layout panel growing with its content,
/// standard margins, standard dialog buttons.
/// </summary>
public abstract class SimpleDialog : Form
{
    /// <summary>Panel with automatic sizing where subclasses add their controls.</summary>
    protected readonly FlowLayoutPanel Body = new()
    {
        AutoSize = true,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        Padding = new Padding(20),
    };

    protected SimpleDialog(string title)
    {
        Text = title;
        Font = new Font("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Controls.Add(Body);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // FitBody runs at load, after subclass constructors have filled Body and layout has placed
        // its children. Example: a lowest child with Bottom 300, plus margin 10, plus padding 20
        // gives a minimum height of 330.
        FitBody(Body);
    }

    /// <summary>
    /// Under Mono a label that wraps gives the height of one line as its preferred size, so an
    /// AutoSize body (and the form with it) comes out shorter than its controls: it grows to them.
    /// </summary>
    internal static void FitBody(Panel body) =>
        body.MinimumSize = new Size(0, body.Controls.Cast<Control>().Max(c => c.Bottom + c.Margin.Bottom) + body.Padding.Bottom);

    protected Label AddText(string text, bool bold = false, Color? color = null)
    {
        // A MaximumSize height of 0 leaves the height free, so text wraps at 400 pixels and grows
        // downwards. Bold text gets a new font made from the form font; otherwise the form font
        // itself is used.
        var label = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(400, 0),
            Text = text,
            Font = bold ? new Font(Font, FontStyle.Bold) : Font,
            ForeColor = color ?? ForeColor,
            Margin = new Padding(0, 0, 0, 6),
        };
        Body.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Returns the same control so callers can set it in one expression, as Add(_name).Text = name
    /// does.
    /// </summary>
    protected T Add<T>(T control) where T : Control
    {
        control.Margin = new Padding(0, 0, 0, 10);
        Body.Controls.Add(control);
        return control;
    }

    protected FlowLayoutPanel AddButtons(params Button[] buttons)
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 6, 0, 0),
        };
        foreach (var button in buttons)
        {
            button.AutoSize = true;
            button.Padding = new Padding(10, 2, 10, 2);
            panel.Controls.Add(button);
        }
        Body.Controls.Add(panel);
        return panel;
    }
}

/// <summary>Name of the person at this computer, to put in the assistance request.</summary>
public sealed class SupportRequestForm : SimpleDialog
{
    /// <summary>
    /// MaxLength caps what can be typed; the email field uses 120, the same limit that Email passes
    /// to Limits.CleanText.
    /// </summary>
    private readonly TextBox _name = new() { Width = 380, MaxLength = Limits.MaxNameLength };
    private readonly TextBox _message = new() { Width = 380, Height = 70, Multiline = true, MaxLength = Limits.MaxMessageLength };
    private readonly TextBox _email = new() { Width = 380, MaxLength = 120 };

    /// <summary>
    /// CustomerName is only trimmed, while Message and Email go through Limits.CleanText with the
    /// same lengths as their fields.
    /// </summary>
    public string CustomerName => _name.Text.Trim();
    public string Message => Limits.CleanText(_message.Text, Limits.MaxMessageLength);
    public string Email => Limits.CleanText(_email.Text, 120);

    public SupportRequestForm(string name, string? message, string? email = null) : base("Richiedi assistenza")
    {
        AddText("Il tecnico riceve subito la richiesta e valuta lui l'urgenza da quello che scrivi: se è un blocco si collega appena possibile, altrimenti ti dice quando. Prima che veda lo schermo ti verrà sempre chiesto il permesso.");
        AddText("Il tuo nome o quello dell'azienda", bold: true);
        Add(_name).Text = name;
        AddText("Descrivi il problema (es. «il gestionale non si apre su nessun PC», «vorrei installare un programma»)", bold: true);
        Add(_message).Text = message ?? "";
        AddText("La tua email, per ricevere la conferma dell'appuntamento (facoltativa)", bold: true);
        Add(_email).Text = email ?? "";
        _email.PlaceholderText = "nome@esempio.it";

        var request = new Button { Text = "Invia richiesta" };
        var cancel = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel };
        AddButtons(request, cancel);
        AcceptButton = request;
        CancelButton = cancel;

        // The request button has no DialogResult of its own, so a failed check just returns and
        // the dialog stays open, with focus on the field to correct.
        request.Click += (_, _) =>
        {
            if (CustomerName.Length < 2)
            {
                MessageBox.Show(this, "Scrivi il tuo nome o quello dell'azienda.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                _name.Focus();
                return;
            }
            // Optional, but a typo here can never be corrected later. Still
            // optional: being unreachable by mail must never stop anyone asking
            // for help.
            if (!string.IsNullOrEmpty(Email) && !System.Text.RegularExpressions.Regex.IsMatch(Email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"))
            {
                MessageBox.Show(this, "L'indirizzo email non sembra corretto (oppure lascialo vuoto).", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                _email.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };
        // Focus goes to the name field when it starts empty, otherwise straight to the problem
        // description.
        Shown += (_, _) => (_name.Text.Length == 0 ? _name : _message).Focus();
    }
}

/// <summary>Set or remove the secret that lets a technician in.</summary>
public sealed class TechnicianCodeForm : SimpleDialog
{
    private readonly TextBox _code = new() { Width = 380, UseSystemPasswordChar = true, Font = new Font("Consolas", 11f) };

    /// <summary>New code, or null when the operator removed it.</summary>
    public string? Code { get; private set; }

    /// <summary>
    /// hasCode shows the Remove button and changes the prompt to say that an empty field keeps the
    /// current code.
    /// </summary>
    public TechnicianCodeForm(bool hasCode) : base("Codice tecnico")
    {
        AddText("Il codice tecnico permette di collegarsi ai computer dei clienti e di vedere le richieste di assistenza. Viene salvato cifrato su questo computer.");
        AddText(hasCode ? "Nuovo codice (lascia vuoto per non cambiarlo)" : "Codice", bold: true);
        Add(_code);
        var show = Add(new CheckBox { AutoSize = true, Text = "Mostra il codice" });
        // Checking the box turns off the masking character so the code can be read.
        show.CheckedChanged += (_, _) => _code.UseSystemPasswordChar = !show.Checked;

        var save = new Button { Text = "Salva" };
        var remove = new Button { Text = "Rimuovi codice", Visible = hasCode };
        var cancel = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel };
        AddButtons(save, remove, cancel);
        AcceptButton = save;
        CancelButton = cancel;

        save.Click += (_, _) =>
        {
            // A field that is empty after trimming closes as Cancel and leaves Code null, so
            // callers must tell removal (OK with null) from cancel by DialogResult.
            string code = _code.Text.Trim();
            if (code.Length == 0)
            {
                // Empty field: same as Cancel.
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }
            Code = code;
            DialogResult = DialogResult.OK;
            Close();
        };
        remove.Click += (_, _) => { Code = null; DialogResult = DialogResult.OK; Close(); };
    }
}
