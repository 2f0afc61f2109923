using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using App.Icons;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core;

/// <summary>
/// The VB program finder: lists the VB programs the service finds in a folder, and opens the
/// chosen one in the main window.
/// </summary>
public partial class LogWriter : Window
{
    private readonly IDecompilerService _decompiler;
    private readonly IFolderHost _host;

    public LogWriter(IDecompilerService decompiler, IFolderHost host)
    {
        InitializeComponent();
        _decompiler = decompiler;
        _host = host;
        Title = Localizer.Translate("vbfind.title");
        Coverage.Text = Localizer.Translate("vbfind.idle");
        KeyDown += OnKeyDown;
        Opened += (_, _) => Folder.Focus();
    }

    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Localizer.Translate("vbfind.pick"),
            AllowMultiple = false
        });
        // A cancelled picker leaves the box and the list as they are.
        if (folders.Count == 0) return;
        Folder.Text = folders[0].Path.LocalPath;
        await FindProgramsAsync();
    }

    private void OnFindClick(object? sender, RoutedEventArgs e) => _ = FindProgramsAsync();

    /// <summary>Lists the programs found in the folder of the box.</summary>
    public async Task FindProgramsAsync()
    {
        Coverage.Text = Localizer.Translate("vbfind.running");
        List.ItemsSource = null;
        var response = await _decompiler.FindVbProgramsAsync(new FindVbProgramsRequest { Folder = Folder.Text ?? "" });
        ToolTip.SetTip(Coverage, response.Diagnostics.Length == 0 ? null
            : string.Join("\n\n", response.Diagnostics.Select(d => d.Code + " — " + d.Message)));
        if (response.Error != "")
        {
            Coverage.Text = Localizer.Translate("vbfind.failed", response.Error, response.Message);
            return;
        }
        List.ItemsSource = response.Programs;
        Coverage.Text = Localizer.Translate("vbfind.count", response.Programs.Length);
        // The first program is selected, so Enter opens it right away.
        if (response.Programs.Length > 0) List.SelectedIndex = 0;
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e) =>
        OpenButton.IsEnabled = List.SelectedItem is FoundProgramDto;

    private void OnListTapped(object? sender, TappedEventArgs e) => OnOpenClick(sender, new RoutedEventArgs());

    /// <summary>The main window opens the program; a failure is shown here.</summary>
    private async void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not FoundProgramDto program) return;
        try { await _host.HandleText(program.Path); }
        catch (Exception ex) { await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.open.failed"), ex.ToString()); }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter opens the selected program, and only otherwise searches the folder.
        if (e.Key == Key.Escape)
            Close();
        else if (e.Key == Key.Enter && List.SelectedItem is FoundProgramDto)
            OnOpenClick(this, new RoutedEventArgs());
        else if (e.Key == Key.Enter)
            _ = FindProgramsAsync();
    }
}
