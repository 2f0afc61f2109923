using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using App.Icons;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core;

/// <summary>
/// The object browser: the libraries of a document, then the classes and members of the chosen
/// one. A double tap on a row with code behind it shows that code in the main window.
/// </summary>
public partial class LanguageStore : Window
{
    private readonly IDecompilerService _decompiler;
    private readonly ILicenceAware _host;
    private readonly string _documentId;
    private string? _library;
    private string? _pendingNode;
    private bool _ready;
    private Task _loading = Task.CompletedTask;

    public LanguageStore(IDecompilerService decompiler, ILicenceAware host, string documentId, string documentName,
        string? library = null, string? nodeId = null)
    {
        InitializeComponent();
        _decompiler = decompiler;
        _host = host;
        _documentId = documentId;
        _library = library;
        _pendingNode = nodeId;
        Title = Localizer.Translate("browser.title", documentName);
        KeyDown += OnKeyDown;
        Opened += async (_, _) => await LoadInventoryAsync();
    }

    /// <summary>Without a LibraryId the service returns the inventory only.</summary>
    private async Task LoadInventoryAsync()
    {
        Summary.Text = Localizer.Translate("browser.loading");
        var inventory = await _decompiler.BrowseLibrariesAsync(new BrowseLibrariesRequest { DocumentId = _documentId });
        ShowDiagnostics(inventory.Diagnostics);
        if (inventory.Error != "")
        {
            Summary.Text = Localizer.Translate("browser.failed", inventory.Error, inventory.Message);
            return;
        }
        var items = inventory.Libraries.Select(l => new LibraryItem(l)).ToList();
        Libraries.ItemsSource = items;
        _ready = true;
        // As in the probe tool, the first project library is shown unless a library was asked for;
        // an unknown name falls back to the first library.
        var index = _library == null ? items.FindIndex(i => i.Dto.Kind == "project") : FindLibrary(items, _library);
        Libraries.SelectedIndex = Math.Max(index, 0);
    }

    private static int FindLibrary(List<LibraryItem> items, string library) =>
        items.FindIndex(i => i.Dto.Id == library || string.Equals(i.Dto.Name, library, StringComparison.OrdinalIgnoreCase));

    /// <summary>Shows the library with this name or id; the task ends once its classes are listed.</summary>
    public Task SelectLibraryAsync(string library)
    {
        // Before the inventory is in, the name is kept for it.
        _library = library;
        if (Libraries.ItemsSource is List<LibraryItem> items && FindLibrary(items, library) is var index and >= 0)
            Libraries.SelectedIndex = index;
        return _loading;
    }

    private void OnLibraryChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_ready) _loading = LoadLibraryAsync();
    }

    private async Task LoadLibraryAsync()
    {
        if (Libraries.SelectedItem is not LibraryItem item) return;
        ClassList.ItemsSource = null;
        Summary.Text = Localizer.Translate("browser.loading");
        var browsed = await _decompiler.BrowseLibrariesAsync(new BrowseLibrariesRequest { DocumentId = _documentId, LibraryId = item.Dto.Id });
        ShowDiagnostics(browsed.Diagnostics);
        if (browsed.Error != "")
        {
            Summary.Text = Localizer.Translate("browser.failed", browsed.Error, browsed.Message);
            return;
        }
        // The reply echoes the library asked for; without it the inventory's entry is shown.
        var library = browsed.Libraries.FirstOrDefault(l => l.Id == item.Dto.Id) ?? item.Dto;
        ClassList.ItemsSource = library.Classes.Select(c => new BrowserItem(library, c)).ToList();
        Summary.Text = Localizer.Translate("browser.summary", library.Name, library.Kind, library.Classes.Length,
            library.Description, library.Location) + (library.ClassesLoaded ? "" : Localizer.Translate("browser.notloaded"));
        if (_pendingNode != null) SelectNode(_pendingNode);
    }

    /// <summary>
    /// Selects the class or member whose node id or name is given, now or once the classes of the
    /// library are listed.
    /// </summary>
    public void SelectNode(string nodeId)
    {
        _pendingNode = nodeId;
        if (ClassList.ItemsSource is not List<BrowserItem> classes) return;
        _pendingNode = null;
        bool Matches(string id, string name) => id == nodeId || string.Equals(name, nodeId, StringComparison.OrdinalIgnoreCase);
        foreach (var cls in classes)
        {
            var member = Array.FindIndex(cls.Class.Members, m => Matches(m.NodeId, m.Name));
            if (!Matches(cls.NodeId, cls.Name) && member < 0) continue;
            ClassList.SelectedItem = cls;
            MemberList.SelectedIndex = member;
            return;
        }
    }

    private void OnClassChanged(object? sender, SelectionChangedEventArgs e)
    {
        var cls = ClassList.SelectedItem as BrowserItem;
        MemberList.ItemsSource = cls?.Class.Members.Select(m => new BrowserItem(cls.Library, cls.Class, m)).ToList();
        ShowDetail(cls);
    }

    private void OnMemberChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (MemberList.SelectedItem is BrowserItem member) ShowDetail(member);
    }

    private void ShowDetail(BrowserItem? item) =>
        SegmentTextBuilder.FillTextBlock(Detail, item?.Detail ?? "", item?.DetailSegments ?? Array.Empty<CodeSegmentDto>(), ColorPalette.Current, 0);

    private void ShowDiagnostics(DiagnosticDto[] diagnostics) =>
        ToolTip.SetTip(Summary, diagnostics.Length == 0 ? null
            : string.Join("\n\n", diagnostics.Select(d => d.Code + " — " + d.Message)));

    /// <summary>A row with a node shows that node's code in the main window.</summary>
    private async void OnItemTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as ListBox)?.SelectedItem is not BrowserItem item || item.NodeId.Length == 0) return;
        try { await _host.SendText(item.NodeId); }
        catch (Exception ex) { await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.navigation.failed"), ex.ToString()); }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
