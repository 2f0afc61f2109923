using System;
using System.Linq;
using System.Threading.Tasks;
using App.Icons;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core;

/// <summary>
/// Asks for a symbol's new name and runs the rename itself. A refusal stays in the dialog with the
/// service's error and diagnostics; a rename that went through closes it with true.
/// </summary>
public partial class RenameDialog : Window
{
    private readonly Func<string, Task<RenameSymbolResponse>> rename;

    public RenameDialog(SymbolInfoResponse info, string ownerName, Func<string, Task<RenameSymbolResponse>> rename)
    {
        InitializeComponent();
        this.rename = rename;
        Head.Text = info.Kind + " " + info.Name;
        DefaultName.Text = Localizer.Translate("rename.default", info.DefaultName);
        OwnerText.Text = Localizer.Translate("rename.owner", ownerName);
        Suggestions.ItemsSource = info.Suggestions;
        SuggestionsHeader.IsVisible = Suggestions.IsVisible = info.Suggestions.Length > 0;
        NameBox.Text = info.Name;
        Opened += (_, _) => { NameBox.SelectAll(); NameBox.Focus(); };
    }

    /// <summary>The name the service stored; set only once the rename went through.</summary>
    public string Result { get; private set; } = "";

    private void OnSuggestionSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (Suggestions.SelectedItem is NameSuggestionDto suggestion)
            NameBox.Text = suggestion.Name;
    }

    private async void OnOkClicked(object? sender, RoutedEventArgs e)
    {
        OkButton.IsEnabled = false;
        RenameSymbolResponse response = await rename((NameBox.Text ?? "").Trim());
        OkButton.IsEnabled = true;
        if (response.Error == "")
        {
            Result = response.NewName;
            Close(true);
            return;
        }
        // On a refusal the old name stays in place; the reason and the diagnostics are shown so a
        // different name can be tried.
        Message.Text = string.Join("\n", response.Diagnostics.Select(d => "[" + d.Severity + "] " + d.Code + " — " + d.Message)
            .Prepend(response.Error + " — " + response.Message));
        Message.IsVisible = true;
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
