using System.Drawing.Drawing2D;
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// La finestra del tecnico su un PC remoto: mostra il suo schermo adattato alla finestra, manda
/// mouse e tastiera, appunti e file, e chiude la sessione quando si chiude.
/// </summary>
public sealed class ViewerForm : Form
{
    private readonly ServerConnection _server;
    private readonly FileTransfer _files;
    private readonly ScreenView _view = new() { Dock = DockStyle.Fill };
    private readonly Label _waiting = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Color.White,
        BackColor = Color.FromArgb(30, 30, 30),
        Text = "In attesa che il cliente accetti la richiesta...",
    };
    private readonly ToolStrip _tools = new() { GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStripDropDownButton _monitors = new("Monitor") { Enabled = false };
    private readonly ToolStripDropDownButton _quality = new("Qualità") { Enabled = false };
    private readonly ToolStripButton _sendFile = new("Invia un file...") { Enabled = false };
    private readonly ToolStripButton _remoteFiles = new("File del PC remoto...") { Enabled = false };
    // Never: under Mono a label wider than the room left went into the overflow chevron, out of sight.
    private readonly ToolStripLabel _transfer = new() { Alignment = ToolStripItemAlignment.Right, Overflow = ToolStripItemOverflow.Never };
    private ClipboardSync? _clipboard;
    private RemoteFilesForm? _remoteFilesForm;
    // The remote screen as the frames have drawn it so far; null until the first keyframe.
    private Bitmap? _screen;

    public string SessionId { get; }
    public string RemoteId { get; }

    /// <summary>Fotogrammi ricevuti e non ancora disegnati (MainForm scarta oltre 4).</summary>
    public PendingCounter PendingFrames { get; } = new();

    public ViewerForm(ServerConnection server, string sessionId, string remoteId)
    {
        _server = server;
        SessionId = sessionId;
        RemoteId = remoteId;
        _files = new FileTransfer(m => _server.SendControlAsync(SessionId, m), isHost: false, null,
            id => _server.GetFileTicketAsync(SessionId, id));

        Text = "PC remoto " + MainForm.FormatId(remoteId) + " - " + AppEdition.Name;
        Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 10f);
        Size = new Size(1100, 720);

        foreach (var (name, value) in new[] { ("Alta", 85), ("Media", HostSession.DefaultQuality), ("Bassa", 35) })
        {
            var item = new ToolStripMenuItem(name) { Checked = value == HostSession.DefaultQuality, Tag = value };
            item.Click += (_, _) =>
            {
                foreach (ToolStripMenuItem other in _quality.DropDownItems) other.Checked = other == item;
                Send(new ControlMessage(ControlKinds.Quality, null, value));
            };
            _quality.DropDownItems.Add(item);
        }
        _sendFile.Click += (_, _) => ChooseFileToSend();
        _remoteFiles.Click += (_, _) => ShowRemoteFiles();
        _tools.Items.AddRange(new ToolStripItem[] { _monitors, _quality, _sendFile, _remoteFiles, _transfer });

        _files.Progress += (_, name, done, total, receiving) => Ui(() =>
            _transfer.Text = $"{(receiving ? "Ricevo" : "Invio")} {name}: {(total > 0 ? done * 100 / total : 100)}%");
        _files.Finished += (_, name, file, error, receiving) => Ui(() =>
            _transfer.Text = error is not null ? name + ": " + error
                : receiving ? name + " salvato in " + Path.GetDirectoryName(file)
                : name + " inviato");

        _view.MouseMove += (_, e) => SendMouse(InputKind.MouseMove, e);
        _view.MouseDown += (_, e) => { _view.Focus(); SendMouse(InputKind.MouseDown, e); };
        _view.MouseUp += (_, e) => SendMouse(InputKind.MouseUp, e);
        _view.MouseWheel += (_, e) => SendMouse(InputKind.MouseWheel, e);
        _view.KeyDown += (_, e) => SendKey(InputKind.KeyDown, e);
        _view.KeyUp += (_, e) => SendKey(InputKind.KeyUp, e);

        // Dock order: the last added takes its edge first, so the toolbar sits above the screen.
        Controls.Add(_waiting);
        Controls.Add(_view);
        Controls.Add(_tools);
        _waiting.BringToFront();
    }

    /// <summary>Il cliente ha accettato: da qui appunti, file e comandi.</summary>
    public void OnAccepted()
    {
        ShowWaiting("Collegato: in attesa dell'immagine dello schermo...");
        _clipboard ??= new ClipboardSync(text => _server.SendControlAsync(SessionId, new ControlMessage(ControlKinds.Clipboard, text)));
        _quality.Enabled = _sendFile.Enabled = _remoteFiles.Enabled = true;
        Send(new ControlMessage(ControlKinds.Capabilities, FileTransfer.Capability));
    }

    public void ShowWaiting(string text)
    {
        _waiting.Text = text;
        _waiting.Visible = true;
    }

    /// <summary>
    /// Draws the frame's parts on the picture of the remote screen and acks it. A frame that
    /// is not a keyframe needs a picture of the same size to draw on; without one the ack asks
    /// for a keyframe.
    /// </summary>
    public void ApplyFrame(long seq, FramePacket.Decoded frame)
    {
        bool needKeyframe;
        using (frame)
        {
            var size = new Size(frame.Width, frame.Height);
            if (frame.Keyframe && _screen?.Size != size)
            {
                _screen?.Dispose();
                _screen = new Bitmap(frame.Width, frame.Height);
                _view.Screen = _screen;
            }
            needKeyframe = _screen?.Size != size;
            if (!needKeyframe)
            {
                // JPEG parts are opaque, so the default blending copies them as they are.
                using (var graphics = Graphics.FromImage(_screen!))
                    foreach (var (rect, image) in frame.Parts)
                        graphics.DrawImage(image, rect);
                _waiting.Visible = false;
                _view.Invalidate();
            }
        }
        Ack(seq, needKeyframe);
    }

    /// <summary>Frame che non si decifra: lo host deve rimandare tutto lo schermo.</summary>
    public void OnBadFrame(long seq) => Ack(seq, needKeyframe: true);

    private void Ack(long seq, bool needKeyframe) =>
        _ = _server.AckFrameAsync(SessionId, seq, needKeyframe);

    public void HandleControl(ControlMessage message)
    {
        switch (message.Kind)
        {
            case ControlKinds.Clipboard:
                _clipboard?.SetFromRemote(message.Text);
                break;
            case ControlKinds.MonitorInfo:
                ShowMonitors(message.Text ?? "", message.Number);
                break;
            case ControlKinds.Capabilities:
                _files.OnPeerCapabilities(message.Text);
                break;
            default:
                if (FileTransfer.IsFileKind(message.Kind))
                    _files.Handle(message);
                break;
        }
    }

    private void ShowMonitors(string list, int current)
    {
        _monitors.DropDownItems.Clear();
        var names = list.Split('\n');
        for (int index = 0; index < names.Length; index++)
        {
            int number = index;
            var item = new ToolStripMenuItem(names[index]) { Checked = index == current };
            item.Click += (_, _) =>
            {
                foreach (ToolStripMenuItem other in _monitors.DropDownItems) other.Checked = other == item;
                Send(new ControlMessage(ControlKinds.SelectMonitor, null, number));
            };
            _monitors.DropDownItems.Add(item);
        }
        _monitors.Enabled = names.Length > 1;
    }

    private void ChooseFileToSend()
    {
        using var dialog = new OpenFileDialog { Title = "File da inviare al PC remoto" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _ = _files.SendFileAsync(dialog.FileName);
    }

    private void ShowRemoteFiles()
    {
        if (_remoteFilesForm is { IsDisposed: false })
        {
            _remoteFilesForm.Activate();
            return;
        }
        _remoteFilesForm = new RemoteFilesForm(_files, "ID " + MainForm.FormatId(RemoteId));
        _remoteFilesForm.Show(this);
    }

    private void Send(ControlMessage message)
    {
        _ = _server.SendControlAsync(SessionId, message);
    }

    private void SendMouse(InputKind kind, MouseEventArgs e)
    {
        if (_view.ToRemote(e.Location) is not { } point) return;
        var button = e.Button switch { MouseButtons.Right => MouseButton.Right, MouseButtons.Middle => MouseButton.Middle, _ => MouseButton.Left };
        // Pressing or releasing a button the remote side does not have (X1, X2) sends nothing.
        if (kind is InputKind.MouseDown or InputKind.MouseUp && e.Button is not (MouseButtons.Left or MouseButtons.Right or MouseButtons.Middle))
            return;
        _ = _server.SendInputAsync(SessionId, new InputEvent(kind, point.X, point.Y, button, e.Delta));
    }

    private void SendKey(InputKind kind, KeyEventArgs e)
    {
        // The key goes to the remote PC only; nothing here reacts to it (Alt does not open menus).
        e.Handled = e.SuppressKeyPress = true;
        if (_screen is not null)
            _ = _server.SendInputAsync(SessionId, new InputEvent(kind, KeyCode: (int)e.KeyCode));
    }

    private void Ui(Action action)
    {
        // File transfers report from their own threads.
        if (IsHandleCreated && !IsDisposed)
            BeginInvoke(action);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _clipboard?.Dispose();
        _files.Dispose();
        _remoteFilesForm?.Close();
        _ = EndSessionAsync();
        base.OnFormClosed(e);
        _screen?.Dispose();
    }

    private async Task EndSessionAsync()
    {
        try { await _server.EndSessionAsync(SessionId); } catch { /* già chiusa o server perso */ }
    }

    /// <summary>The remote screen, scaled to fit with its proportions, taking mouse and keys.</summary>
    private sealed class ScreenView : Control
    {
        public Bitmap? Screen;

        public ScreenView()
        {
            SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.Black;
        }

        // Tab, the arrows and Enter are for the remote PC, not for moving between controls.
        protected override bool IsInputKey(Keys keyData) => true;

        private Rectangle Shown()
        {
            if (Screen is null) return Rectangle.Empty;
            float scale = Math.Min((float)ClientSize.Width / Screen.Width, (float)ClientSize.Height / Screen.Height);
            int width = (int)(Screen.Width * scale), height = (int)(Screen.Height * scale);
            return new Rectangle((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
        }

        /// <summary>The point in remote pixels, or null outside the picture.</summary>
        public PointF? ToRemote(Point point)
        {
            var shown = Shown();
            if (!shown.Contains(point)) return null;
            return new PointF((point.X - shown.X) * (float)Screen!.Width / shown.Width,
                (point.Y - shown.Y) * (float)Screen.Height / shown.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (Screen is null) return;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            e.Graphics.DrawImage(Screen, Shown());
        }
    }
}
