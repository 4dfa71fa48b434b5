/*
 * A window that browses the folders of the customer's PC through a FileTransfer and asks it for
 * files. Browse only sends a listing request; the answer arrives later through the ListingReceived
 * event into OnListing. OnListing runs the update on the UI thread, then refreshes the current
 * path, the parent, the path box and the list. Opening a folder builds its path from _current and
 * browses again, while picking files sends one request per selected file. The event handler added
 * in the constructor is removed when the form closes.
 */
using Torvizo.Shared;

namespace Torvizo.Desktop;

/// <summary>
/// Finestrella per girare i file del PC del cliente: cartelle, contenuto, e un pulsante
/// per prenderne uno.
/// </summary>
public sealed class RemoteFilesForm : Form
{
    private readonly FileTransfer _files;
    /// <summary>
    /// Null means the shown folder has no parent, so Up and Backspace do nothing; it is set only
    /// from a received listing.
    /// </summary>
    private string _parent;
    /// <summary>
    /// An empty string marks the top view of main folders and drives, where FullPath uses the bare
    /// entry name.
    /// </summary>
    private string _current = "";

    private readonly TextBox _path = new() { Dock = DockStyle.Fill };
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = true,
        HideSelection = false,
    };
    private readonly Label _info = new()
    {
        Dock = DockStyle.Bottom,
        Height = 24,
        ForeColor = Color.DimGray,
        TextAlign = ContentAlignment.MiddleLeft,
    };
    private readonly Button _up = new() { Text = "Su", AutoSize = true };
    private readonly Button _download = new() { Text = "Prendi i file selezionati", AutoSize = true, Enabled = false };

    public RemoteFilesForm(FileTransfer files, string computer)
    {
        _files = files;

        Text = "File del PC del cliente - " + computer;
        Icon = AppIcon.Value;
        Font = new Font("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new Size(760, 560);
        StartPosition = FormStartPosition.CenterParent;

        _list.Columns.Add("Nome", 380);
        _list.Columns.Add("Dimensione", 110, HorizontalAlignment.Right);
        _list.Columns.Add("Modificato", 150);

        var go = new Button { Text = "Vai", AutoSize = true };
        var start = new Button { Text = "Inizio", AutoSize = true };

        go.Click += (_, _) => Browse(_path.Text.Trim());
        start.Click += (_, _) => Browse("");
        // The parent comes from the last listing, so Up never needs to work out a path itself.
        _up.Click += (_, _) => { if (_parent != null) Browse(_parent); };
        _path.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Browse(_path.Text.Trim()); } };
        _list.DoubleClick += (_, _) => OpenSelected();
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) OpenSelected();
            else if (e.KeyCode == Keys.Back && _parent != null) Browse(_parent);
        };
        // The button is enabled when at least one selected row is a file entry (D false);
        // selecting only folders leaves it disabled.
        _list.SelectedIndexChanged += (_, _) =>
            _download.Enabled = _list.SelectedItems.Cast<ListViewItem>()
                .Any(i => i.Tag is FileEntry { D: false });
        _download.Click += (_, _) => DownloadSelected();

        // In alto Inizio, Su, il percorso e Vai; in basso il comando per prendere i file,
        // con la sua nota accanto
        var pathBar = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 4,
            Padding = new Padding(8, 8, 8, 4),
        };
        pathBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        pathBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        pathBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pathBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        pathBar.Controls.Add(start, 0, 0);
        pathBar.Controls.Add(_up, 1, 0);
        pathBar.Controls.Add(_path, 2, 0);
        pathBar.Controls.Add(go, 3, 0);

        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
        };
        row.Controls.Add(_download);
        row.Controls.Add(new Label
        {
            Text = "Doppio clic su una cartella per aprirla, su un file per prenderlo.",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 6, 12, 0),
        });

        var listHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 0) };
        listHost.Controls.Add(_list);

        Controls.Add(listHost);
        Controls.Add(_info);
        Controls.Add(row);
        Controls.Add(pathBar);

        _files.ListingReceived += OnListing;
        // The handler is attached on the line above, before this first request is sent, so the
        // first answer already has a handler to receive it.
        Shown += (_, _) => Browse("");
    }

    private void Browse(string path)
    {
        _info.Text = "Lettura della cartella sul PC del cliente...";
        // The call is not awaited, and the list only changes when OnListing receives the reply.
        _files.RequestListingAsync(path);
    }

    private void OnListing(FileListing listing)
    {
        if (IsDisposed) return;
        // The event may be raised off the UI thread, so the call is posted again to the form's
        // thread before any control is touched.
        if (InvokeRequired) { BeginInvoke(() => OnListing(listing)); return; }

        _current = listing.Path;
        _parent = listing.Parent;
        _path.Text = listing.Path;
        _up.Enabled = listing.Parent != null;

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var item in listing.Items)
        {
            var name = item.N;
            // The entry is kept in Tag so that OpenSelected and DownloadSelected can read it back
            // from the selected rows.
            var row = new ListViewItem(item.D ? "📁 " + name : name) { Tag = item };
            // Files show their size, while folders show used space only in the top view and only
            // when S > 0, for example "5.00 GB usati" for a drive.
            row.SubItems.Add(item.D
                ? (listing.Path == "" && item.S > 0 ? FormatSize(item.S) + " usati" : "")
                : FormatSize(item.S));
            // A default timestamp is treated as unknown and leaves the cell empty.
            row.SubItems.Add(item.M == default ? "" : item.M.ToString("dd/MM/yyyy HH:mm"));
            _list.Items.Add(row);
        }
        _list.EndUpdate();

        // An error text from the listing replaces the counts and turns the label red.
        _info.Text = listing.Error
            ?? (listing.Path == ""
                ? "Cartelle principali e dischi del PC del cliente."
                : $"{listing.Items.Count(i => i.D)} cartelle, {listing.Items.Count(i => !i.D)} file");
        _info.ForeColor = listing.Error == null ? Color.DimGray : Color.Firebrick;
    }

    private string FullPath(FileEntry e) => _current == "" ? e.N : Path.Combine(_current, e.N);

    private void OpenSelected()
    {
        // Only a single selected row is acted on; with several rows selected, Enter and
        // double-click do nothing.
        if (_list.SelectedItems.Count != 1 || _list.SelectedItems[0].Tag is not FileEntry e) return;
        if (e.D) Browse(FullPath(e));
        else DownloadSelected();
    }

    private void DownloadSelected()
    {
        var picked = _list.SelectedItems.Cast<ListViewItem>()
            .Select(i => i.Tag).OfType<FileEntry>().Where(e => !e.D).ToList();

        // Requests are not awaited, and only the note below reports what was asked for.
        foreach (var e in picked) _files.RequestFileAsync(FullPath(e));

        if (picked.Count > 0)
            _info.Text = picked.Count == 1
                ? "Richiesto: " + picked[0].N
                : $"Richiesti {picked.Count} file";
    }

    /// <summary>
    /// Uses 1024-based steps: 500 gives "500 B", while 3145728 / 1048576 = 3 gives "3.0 MB", and
    /// the decimal separator follows the current culture.
    /// </summary>
    private static string FormatSize(long b) =>
        b < 1024 ? b + " B" : b < 1024 * 1024 ? (b / 1024.0).ToString("N0") + " KB" :
        b < 1024L * 1024 * 1024 ? (b / 1048576.0).ToString("N1") + " MB" : (b / (1024.0 * 1048576)).ToString("N2") + " GB";

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Detaching keeps FileTransfer from calling back into a closed form.
        _files.ListingReceived -= OnListing;
        base.OnFormClosed(e);
    }
}
