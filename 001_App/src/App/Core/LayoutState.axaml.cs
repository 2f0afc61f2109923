using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Bookmarks;

namespace App.Core;

/// <summary>
/// The options window: indent, With reconstruction, colours, language and engine. Apply hands the
/// edited values to <see cref="Applied"/>; the window itself stores nothing.
/// </summary>
public partial class LayoutState : Window
{
    private readonly int codePage;
    private readonly List<ColorSlot> slots = new();
    /// <summary>Kept apart from the picker so a size outside AllowedIndentSizes (e.g. 5 from the file) survives.</summary>
    private int indentSize;

    public LayoutState(RenderOptions render, IReadOnlyDictionary<string, string> colors, string language, EngineSettings engine)
    {
        InitializeComponent();
        codePage = render.CodePage;
        indentSize = render.IndentSize;
        Indent.ItemsSource = RenderOptions.AllowedIndentSizes;
        Indent.SelectedItem = indentSize;
        With.IsChecked = render.ReconstructWith;
        foreach (KeyValuePair<string, string> role in ColorPalette.DefaultColors)
            slots.Add(new ColorSlot(role.Key, role.Key, colors.TryGetValue(role.Key, out string? hex) ? hex : role.Value));
        Colors.ItemsSource = slots;
        Language.ItemsSource = LanguageCatalog.Available.Select(l => l.DisplayName).ToList();
        Language.SelectedIndex = LanguageCatalog.Available.ToList().FindIndex(l => string.Equals(l.Language, language, StringComparison.OrdinalIgnoreCase));
        LocalEngine.IsChecked = !engine.IsRemote;
        RemoteEngine.IsChecked = engine.IsRemote;
        EngineUrl.Text = engine.Url;
    }

    /// <summary>Raised by <see cref="Apply"/> with the values shown.</summary>
    public event Action<EditorOptions>? Applied;

    public void SetIndent(int size)
    {
        indentSize = size;
        Indent.SelectedItem = size;
    }

    public void SetReconstructWith(bool on)
    {
        With.IsChecked = on;
    }

    /// <summary>Sets the colour of a role, matched without regard to case; an unknown role is ignored.</summary>
    public void SetColor(string role, string hex)
    {
        ColorSlot? slot = slots.FirstOrDefault(s => string.Equals(s.Role, role, StringComparison.OrdinalIgnoreCase));
        if (slot != null)
            slot.Hex = hex;
    }

    /// <summary>Hands the values to <see cref="Applied"/>; a remote engine needs an http or https address.</summary>
    public void Apply()
    {
        bool remote = RemoteEngine.IsChecked == true;
        string url = (EngineUrl.Text ?? "").Trim();
        EngineSettings? engine = remote ? EngineSettings.Parse(url) : new EngineSettings(false, "");
        if (engine == null || engine.IsRemote != remote)
        {
            Message.Text = Localizer.Translate("options.engine.invalid", url);
            Message.IsVisible = true;
            return;
        }
        Message.IsVisible = false;
        var render = new RenderOptions { IndentSize = indentSize, ReconstructWith = With.IsChecked == true, CodePage = codePage };
        string language = Language.SelectedIndex >= 0 ? LanguageCatalog.Available[Language.SelectedIndex].Language : LanguageCatalog.Current.Language;
        Applied?.Invoke(new EditorOptions(render, engine, slots.ToDictionary(s => s.Role, s => s.Hex), language));
    }

    private void OnIndentChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Indent.SelectedItem is int size)
            indentSize = size;
    }

    private void OnApplyClicked(object? sender, RoutedEventArgs e)
    {
        Apply();
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
