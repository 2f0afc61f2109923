using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using App.Icons;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;
using Sessions;

namespace App.Core;

/// <summary>
/// Hex view of an open document: a window of rows read from the decompiler service, sized to the
/// control, with the document's format map laid over it. Selecting a byte names its region and
/// field, a field that points elsewhere can be followed, and an offset that belongs to code can be
/// opened in the owning workspace. When the document is editable, typed hex values are staged as
/// pending byte edits, listed until they are cleared or committed.
/// </summary>
public partial class HexEditor : UserControl
{
    private IDecompilerService? _svc;
    private IStatusReporter? _navigation;
    private string _docId = "";
    private long _totalSize;
    private long _selectedOffset = -1;
    private bool _format;
    private bool _editable;
    // The code target of the selected offset, resolved by the service; null when there is none,
    // and the Code button is then disabled.
    private ResolveAddressResponse? _codeTarget;
    /// <summary>
    /// Raised on each code-target lookup; an answer whose generation no longer matches belongs to
    /// an older selection and is dropped.
    /// </summary>
    private int _resolveGen;
    /// <summary>
    /// Same guard for window refreshes, so a slow read cannot overwrite the bytes of a later scroll
    /// position.
    /// </summary>
    private int _renderGen;
    /// <summary>
    /// Target of the selected field's pointer, or -1; set by ShowSelection and read by the Follow
    /// button.
    /// </summary>
    private long _followOffset = -1;
    /// <summary>
    /// Staged edits keyed by file offset, each keeping the original byte next to the new value; the
    /// canvas draws from its Bytes.
    /// </summary>
    private readonly BytePatchSet _patches = new BytePatchSet();
    /// <summary>
    /// Raised by the Save button, so a host can take GetPendingEdits and write them.
    /// </summary>
    private EventHandler? _committed;
    /// <summary>
    /// Raised from RenderLists after every change to the staged edits.
    /// </summary>
    private EventHandler? _pendingChanged;

    /// <summary>Number of format regions the document's map produced (zero = none).</summary>
    public int TotalRegions { get; private set; }
    /// <summary>File bytes the regions cover, in total.</summary>
    public long CoveredBytes { get; private set; }
    /// <summary>The section layout reported by the format map; empty when there is none.</summary>
    public FormatSectionDto[] Sections { get; private set; } = Array.Empty<FormatSectionDto>();

    public HexEditor()
    {
        // The canvas and scroll bar only exist after InitializeComponent, so the event hookups
        // have to follow it.
        InitializeComponent();
        Canvas.OffsetClicked += OnOffsetRequested;
        // A change in how many rows fit triggers a new read, so the window grows or shrinks with
        // the control.
        Canvas.VisibleRowsChanged += OnAttached;
        Bar.Scroll += OnScrolled;
        // Tunnel routing lets this control see the wheel before the canvas does, so the wheel
        // scrolls through the file rather than only the loaded rows.
        AddHandler(InputElement.PointerWheelChangedEvent, OnPointerWheel, RoutingStrategies.Tunnel, handledEventsToo: false);
        ShowEmpty();
    }

    /// <summary>
    /// Until this is called, loading shows the empty state. Without a navigation reporter no code
    /// target is resolved and the Code button stays off.
    /// </summary>
    public void AttachServices(IDecompilerService svc, IStatusReporter? navigation = null)
    {
        _svc = svc;
        _navigation = navigation;
    }

    public string DocumentId => _docId;
    public long TotalSize => _totalSize;
    /// <summary>File offset the first row currently on screen begins at.</summary>
    public long WindowOffset => Canvas.WindowOffset;
    /// <summary>Selected file offset, -1 for none.</summary>
    public long SelectedOffset => _selectedOffset;
    public ResolveAddressResponse? CodeTarget => _codeTarget;

    public void AddCommittedHandler(EventHandler handler) => _committed += handler;
    public void RemoveCommittedHandler(EventHandler handler) => _committed -= handler;
    public void AddPendingChangedHandler(EventHandler handler) => _pendingChanged += handler;
    public void RemovePendingChangedHandler(EventHandler handler) => _pendingChanged -= handler;

    // ------------------------------------------------------------------ lifecycle

    public async Task LoadDocumentAsync(string documentId, string documentTitle, bool isReadOnly = false, bool editable = false)
    {
        // Per-document state is reset before any await, so a half-finished load never shows the
        // previous document's selection or edits.
        _docId = documentId ?? "";
        // _format takes the isReadOnly argument; code targets are resolved only when it is true.
        _format = isReadOnly;
        _editable = editable;
        _selectedOffset = -1;
        _codeTarget = null;
        Canvas.SelectedOffset = -1;
        Title.Text = documentTitle ?? "";
        BuildLegend();
        _patches.ClearEdits();
        Canvas.PendingBytes = _patches.Bytes;
        EditPane.IsVisible = _editable;
        RenderLists();
        if (_svc == null || _docId.Length == 0)
        {
            ShowEmpty();
            return;
        }

        // Reads one byte only to learn the document's total size, which is needed to size the
        // scroll bar.
        var head = await _svc.ReadBytesAsync(new ReadBytesRequest { DocumentId = _docId, Offset = 0, Length = 1 });
        _totalSize = head.TotalSize;
        var map = await _svc.GetFormatMapAsync(new GetFormatMapRequest { DocumentId = _docId });
        // An empty error string means the map was produced. Otherwise the counts are zeroed and
        // the note explains the refusal.
        if (map.Error == "")
        {
            TotalRegions = map.TotalRegions;
            CoveredBytes = map.CoveredBytes;
            Sections = map.Sections;
            Note.Text = map.Note;
        }
        else
        {
            TotalRegions = 0;
            CoveredBytes = 0;
            Sections = Array.Empty<FormatSectionDto>();
            Note.Text = RefusalNote(map.Error, map.Message, "hex.format.licence");
        }
        // The size is shown in decimal and in hex, for example 4096 and 1000.
        Size.Text = Localizer.Translate("hex.size", new object[] { _totalSize, _totalSize.ToString("X", CultureInfo.InvariantCulture) });
        Bar.Value = 0;
        ShowNoSelection();
        // The first window is read only after Bar.Value is reset, so a new document always opens
        // at row zero.
        await RefreshWindowAsync();
    }

    /// <summary>
    /// A panel's note for a refused read: two licence error codes get their own localized text
    /// (the second with the panel's key); any other error shows the service's message.
    /// </summary>
    internal static string RefusalNote(string error, string message, string licenceKey) =>
        error == "licence_on_other_device"
            ? Localizer.Translate("licence.autreposte.body")
            : error == "licence_required" ? Localizer.Translate(licenceKey) : message;

    /// <summary>
    /// Clears everything LoadDocumentAsync set, without calling the service, and blanks the canvas.
    /// </summary>
    public void ResetDocument()
    {
        _docId = "";
        _totalSize = 0;
        TotalRegions = 0;
        CoveredBytes = 0;
        Sections = Array.Empty<FormatSectionDto>();
        _selectedOffset = -1;
        _format = false;
        _editable = false;
        _codeTarget = null;
        Canvas.Bytes = Array.Empty<byte>();
        Canvas.Regions = Array.Empty<FormatRegionDto>();
        Canvas.SelectedOffset = -1;
        _patches.ClearEdits();
        Canvas.PendingBytes = _patches.Bytes;
        EditPane.IsVisible = false;
        RenderLists();
        ShowEmpty();
    }

    /// <summary>
    /// Rebuilds only the localized texts and the legend from the current state. No bytes are read,
    /// so this fits a language change.
    /// </summary>
    public void RefreshView()
    {
        BuildLegend();
        if (_docId.Length == 0)
        {
            ShowEmpty();
            return;
        }
        Size.Text = Localizer.Translate("hex.size", new object[] { _totalSize, _totalSize.ToString("X", CultureInfo.InvariantCulture) });
        if (_selectedOffset >= 0)
        {
            ShowSelection(_selectedOffset);
            return;
        }
        ShowNoSelection();
    }

    // ------------------------------------------------------------------ the row window

    public async Task RefreshWindowAsync()
    {
        // Does nothing when there is no service, no document or no bytes.
        if (_svc == null || _docId.Length == 0 || _totalSize <= 0) return;
        int rows = SizeScrollBar();
        // The scroll bar's value counts rows of 16 bytes and is clamped to the current Maximum.
        // For example, row 2 over 5 visible rows reads 80 bytes from offset 32.
        long row = (long)Math.Round(Bar.Value);
        if (row < 0) row = 0;
        if (row > Bar.Maximum) row = (long)Bar.Maximum;
        long offset = row * 16;
        int length = rows * 16;
        int gen = ++_renderGen;

        var bytes = await _svc.ReadBytesAsync(new ReadBytesRequest { DocumentId = _docId, Offset = offset, Length = length });
        var map = await _svc.GetFormatMapAsync(new GetFormatMapRequest { DocumentId = _docId, Offset = offset, Length = length });
        // A newer refresh started while this one waited: its result wins.
        if (gen != _renderGen) return;
        if (bytes.Error != "")
        {
            Note.Text = bytes.Message;
            return;
        }
        // The canvas takes the offset the service returned rather than the one asked for.
        Canvas.WindowOffset = bytes.Offset;
        // A failed map read still shows the bytes, just without colouring.
        Canvas.Regions = map.Error == "" ? map.Regions : Array.Empty<FormatRegionDto>();
        Canvas.Bytes = bytes.Bytes;
        Canvas.InvalidateMeasure();
        Canvas.InvalidateArrange();
        // Redraws the selection text, because CellAt can only find cells that are in the loaded
        // window.
        if (_selectedOffset >= 0) ShowSelection(_selectedOffset);
    }

    /// <summary>
    /// Sets the scroll range so the last page ends at the final row. For example, 100 bytes make 7
    /// rows, and with 5 visible rows Maximum is 2. Returns at least 1 row.
    /// </summary>
    private int SizeScrollBar()
    {
        int rows = Math.Max(1, Canvas.VisibleRows);
        long totalRows = (_totalSize + 16 - 1) / 16;
        Bar.Minimum = 0;
        Bar.Maximum = Math.Max(0L, totalRows - rows);
        Bar.ViewportSize = rows;
        Bar.LargeChange = rows;
        Bar.SmallChange = 1;
        return rows;
    }

    public async Task SelectOffsetAsync(long offset)
    {
        // An empty document has no offset to select. Other offsets are clamped into 0 to size-1.
        if (_totalSize <= 0) return;
        if (offset < 0) offset = 0;
        if (offset >= _totalSize) offset = _totalSize - 1;
        long row = offset / 16;
        int rows = SizeScrollBar();
        // Scrolls so the target sits about a third of the way down the view. For example, offset
        // 4660 is row 291, and with 30 rows the view starts at row 281.
        Bar.Value = Math.Max(0d, Math.Min(row - rows / 3, Bar.Maximum));
        await RefreshWindowAsync();
        // The selection is set after the refresh, so ShowSelection finds the cell in the new
        // window.
        _selectedOffset = offset;
        Canvas.SelectedOffset = offset;
        ShowSelection(offset);
        await ResolveCodeTargetAsync(offset);
    }

    /// <summary>
    /// A click on the canvas changes only the selection. The window is not scrolled or reread.
    /// </summary>
    private async void OnOffsetRequested(object? sender, long offset)
    {
        ShowSelection(offset);
        await ResolveCodeTargetAsync(offset);
    }

    private async void OnAttached(object? sender, EventArgs e)
    {
        await RefreshWindowAsync();
    }

    private async void OnScrolled(object? sender, ScrollEventArgs e)
    {
        await RefreshWindowAsync();
    }

    /// <summary>
    /// Each wheel notch moves three rows, and a positive delta scrolls toward the start. Tiny
    /// deltas are ignored.
    /// </summary>
    private async void OnPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        if (_totalSize <= 0) return;
        double delta = e.Delta.Y;
        if (Math.Abs(delta) < 0.01) return;
        Bar.Value = Math.Max(Bar.Minimum, Math.Min(Bar.Maximum, Bar.Value - delta * 3));
        e.Handled = true;
        await RefreshWindowAsync();
    }

    // ------------------------------------------------------------------ navigation

    private async void OnGotoClicked(object? sender, RoutedEventArgs e)
    {
        await GoToAddressAsync();
    }

    private async void OnGotoKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await GoToAddressAsync();
    }

    /// <summary>
    /// Accepts hex with a 0x or &amp;H prefix or a trailing h. For example, "0x1Fh" becomes "1F",
    /// which is 31. A lone "h" is kept and then fails to parse.
    /// </summary>
    private async Task GoToAddressAsync()
    {
        string text = (GotoBox.Text ?? "").Trim();
        if (text.Length == 0) return;
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            text = text.Substring(2);
        else if (text.StartsWith("&H", StringComparison.OrdinalIgnoreCase))
            text = text.Substring(2);
        if (text.Length > 1 && (text[text.Length - 1] == 'h' || text[text.Length - 1] == 'H'))
            text = text.Substring(0, text.Length - 1);
        // An unparsable entry leaves the current selection as it is and shows the refusal in the
        // selection line.
        if (!long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long offset))
        {
            Selection.Text = Localizer.Translate("hex.goto.refused", new object[] { GotoBox.Text ?? "" });
            SelectionDetail.Text = "";
            FollowButton.IsEnabled = false;
            return;
        }
        await SelectOffsetAsync(offset);
    }

    private async void OnFollowClicked(object? sender, RoutedEventArgs e)
    {
        // -1 means the selected field has no pointer.
        if (_followOffset < 0) return;
        await SelectOffsetAsync(_followOffset);
    }

    /// <summary>
    /// The previous target is cleared and the button disabled first, so the old selection's target
    /// can never be opened for the new one.
    /// </summary>
    private async Task ResolveCodeTargetAsync(long fileOffset)
    {
        _codeTarget = null;
        CodeButton.IsEnabled = false;
        // Needs a service, a document, the _format flag and a navigation reporter. Without any of
        // them the Code button stays off.
        if (_svc == null || _docId.Length == 0 || !_format || _navigation == null) return;
        int gen = ++_resolveGen;
        var target = await _svc.ResolveAddressAsync(new ResolveAddressRequest { DocumentId = _docId, FileOffset = fileOffset });
        if (gen != _resolveGen) return;
        if (target.Error != "") return;
        _codeTarget = target;
        // The service can answer without error and still give no node; the target is kept, but the
        // button stays off.
        CodeButton.IsEnabled = target.NodeId.Length != 0;
    }

    private async void OnCodeClicked(object? sender, RoutedEventArgs e)
    {
        var target = _codeTarget;
        if (_navigation == null || target == null || target.NodeId.Length == 0) return;
        // Navigation uses the target's address; the node id only decides whether a target counts.
        await _navigation.HandleId(target.Address);
    }

    // ------------------------------------------------------------------ selection

    public void ShowSelection(long offset)
    {
        // Sets the selection without scrolling, and resets the follow target so a stale pointer
        // from the previous byte cannot be followed.
        _selectedOffset = offset;
        Canvas.SelectedOffset = offset;
        _followOffset = -1;
        FollowButton.IsEnabled = false;
        string head = Localizer.Translate("hex.at", new object[] { offset.ToString("X8", CultureInfo.InvariantCulture), offset });
        string va = DescribeVirtualAddress(offset);
        if (va.Length != 0) head = head + "   " + va;
        // A staged edit at this offset adds original and new value to the header, both as two hex
        // digits.
        if (_patches.TryGetEdit(offset, out var edit))
        {
            head = head + "   " + Localizer.Translate("hex.pending.at", new object[]
            {
                edit.Original.ToString("X2", CultureInfo.InvariantCulture),
                edit.Value.ToString("X2", CultureInfo.InvariantCulture)
            });
        }
        UpdateEditControls();

        var cell = Canvas.CellAt(offset);
        // There is no cell when the offset is outside the loaded rows, and RegionIndex < 0 means
        // no region covers the byte. Both read as uncovered.
        if (cell == null || cell.RegionIndex < 0)
        {
            Selection.Text = head;
            SelectionDetail.Text = Localizer.Translate("hex.uncovered");
            return;
        }
        var region = Canvas.Regions[cell.RegionIndex];
        // The span shows the region's start, its length and how far into the region the byte lies.
        Selection.Text = head + "   —   " + region.Title + Localizer.Translate("hex.region.span", new object[]
        {
            region.Offset.ToString("X8", CultureInfo.InvariantCulture), region.Length, offset - region.Offset
        });
        if (cell.FieldIndex < 0)
        {
            // A byte that is in a region but in none of its fields shows the region's note, or a
            // fixed text when the note is empty.
            SelectionDetail.Text = region.Note.Length != 0 ? region.Note : Localizer.Translate("hex.nofield");
            return;
        }
        var field = region.Fields[cell.FieldIndex];
        string detail = field.Name + " : " + field.Type + " [" + field.Length.ToString(CultureInfo.InvariantCulture) + "]   ";
        detail += field.Decoded ? "= " + field.Value : Localizer.Translate("hex.undecoded");
        // A field that holds a file offset turns on Follow; its target is not checked against the
        // document size here, but SelectOffsetAsync clamps it.
        if (field.TargetOffset.HasValue)
        {
            detail = detail + "   " + Localizer.Translate("hex.points.to", new object[]
            {
                field.TargetTitle, field.TargetOffset.Value.ToString("X8", CultureInfo.InvariantCulture)
            });
            _followOffset = field.TargetOffset.Value;
            FollowButton.IsEnabled = true;
        }
        SelectionDetail.Text = detail;
    }

    /// <summary>
    /// Maps a file offset through the first section that contains it. For example, a section at
    /// file 0x400 with VA 0x401000 maps 0x450 to 0x401050. Returns an empty string when no section
    /// contains the offset.
    /// </summary>
    private string DescribeVirtualAddress(long offset)
    {
        foreach (var section in Sections)
        {
            if (offset >= section.Offset && offset < section.Offset + section.Length)
            {
                ulong va = section.Va + (ulong)(offset - section.Offset);
                return Localizer.Translate("hex.va", new object[] { va.ToString("X8", CultureInfo.InvariantCulture), section.Name });
            }
        }
        return "";
    }

    private void ShowEmpty()
    {
        Title.Text = "";
        Size.Text = "";
        Note.Text = Localizer.Translate("hex.nodocument");
        ShowNoSelection();
    }

    private void ShowNoSelection()
    {
        Selection.Text = Localizer.Translate("hex.hint");
        SelectionDetail.Text = "";
        FollowButton.IsEnabled = false;
        CodeButton.IsEnabled = false;
        UpdateEditControls();
    }

    private void BuildLegend()
    {
        // Each entry pairs a region kind key with its localized label, so the legend is rebuilt on
        // every load or refresh to follow the language.
        var legend = new List<LabeledBrush>
        {
            new LabeledBrush("project", Localizer.Translate("hex.kind.project")),
            new LabeledBrush("object", Localizer.Translate("hex.kind.object")),
            new LabeledBrush("form", Localizer.Translate("hex.kind.form")),
            new LabeledBrush("control", Localizer.Translate("hex.kind.control")),
            new LabeledBrush("reference", Localizer.Translate("hex.kind.reference")),
            new LabeledBrush("pe", Localizer.Translate("hex.kind.pe")),
        };
        Legend.ItemsSource = legend;
    }

    // ----------------------------------------------------------------------------- editing

    public int PendingCount => _patches.Count;
    public RawBytesEditDto[] GetPendingEdits() => _patches.ToRawEdits();

    /// <summary>Back out every pending edit — the dump returns to what the file gives there.</summary>
    public void CommitPendingEdits()
    {
        // Despite the name, this drops all staged edits without raising _committed; the Clear
        // button calls it.
        if (_patches.IsEmpty) return;
        _patches.ClearEdits();
        Canvas.PendingBytes = _patches.Bytes;
        RenderLists();
        if (_selectedOffset >= 0) ShowSelection(_selectedOffset);
    }

    private void UpdateEditControls()
    {
        // Editing needs both an editable document and a selected byte. Otherwise the box is
        // emptied.
        bool canEdit = _editable && _selectedOffset >= 0;
        EditBox.IsEnabled = canEdit;
        ApplyButton.IsEnabled = canEdit;
        RevertButton.IsEnabled = canEdit && _patches.TryGetEdit(_selectedOffset, out _);
        if (!canEdit)
        {
            EditBox.Text = "";
            return;
        }
        // Prefills the box with the selected cell's hex text. It is left empty when the cell is
        // outside the loaded window.
        EditBox.Text = Canvas.CellAt(_selectedOffset)?.HexText ?? "";
    }

    private void RenderLists()
    {
        IReadOnlyList<string> changes = _patches.DescribeChanges();
        PendingList.Text = string.Join("\n", changes);
        // The header reports the count of staged bytes and the count of description lines, which
        // can differ.
        PendingHeader.Text = _patches.Count == 0
            ? Localizer.Translate("hex.pending.none")
            : Localizer.Translate("hex.pending.count", new object[] { _patches.Count, changes.Count });
        SaveButton.IsEnabled = _patches.Count > 0;
        ClearButton.IsEnabled = _patches.Count > 0;
        UpdateEditControls();
        _pendingChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task ApplyEditAsync()
    {
        // Staging writes from the selected offset onward, one byte per parsed value.
        if (!_editable || _selectedOffset < 0) return;
        long offset = _selectedOffset;
        if (!BytePatchSet.TryParseHex(EditBox.Text ?? "", out byte[] values, out string error))
        {
            SelectionDetail.Text = error;
            return;
        }
        // A run that would pass the end of the file is refused whole. For example, 3 bytes at 0xFE
        // in a 0x100-byte file would end at 0x101.
        if (offset + values.Length > _totalSize)
        {
            SelectionDetail.Text = Localizer.Translate("hex.edit.past.end", new object[]
            {
                values.Length, offset.ToString("X", CultureInfo.InvariantCulture), _totalSize
            });
            return;
        }
        if (_svc == null) return;
        // The current bytes are read first so that each staged edit keeps its original byte. A
        // short or failed read stages nothing.
        var original = await _svc.ReadBytesAsync(new ReadBytesRequest { DocumentId = _docId, Offset = offset, Length = values.Length });
        if (original.Error != "" || original.Bytes.Length < values.Length)
        {
            SelectionDetail.Text = original.Message;
            return;
        }
        // All values are staged only after every check has passed, so a refused edit leaves the
        // set as it was.
        for (int i = 0; i < values.Length; i++)
            _patches.SetEdit(offset + i, original.Bytes[i], values[i]);
        Canvas.PendingBytes = _patches.Bytes;
        RenderLists();
        ShowSelection(_selectedOffset);
    }

    private async void OnApplyClicked(object? sender, RoutedEventArgs e)
    {
        await ApplyEditAsync();
    }

    private async void OnEditKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await ApplyEditAsync();
    }

    private void OnRevertClicked(object? sender, RoutedEventArgs e)
    {
        // Removes only the edit at the selected byte. The refresh is skipped when that byte had no
        // edit.
        if (_selectedOffset < 0 || !_patches.RemoveEdit(_selectedOffset)) return;
        Canvas.PendingBytes = _patches.Bytes;
        RenderLists();
        ShowSelection(_selectedOffset);
    }

    private void OnClearClicked(object? sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
    }

    private void OnSaveClicked(object? sender, RoutedEventArgs e)
    {
        // Saving is left to listeners; the staged edits stay until the host clears them.
        _committed?.Invoke(this, EventArgs.Empty);
    }
}
