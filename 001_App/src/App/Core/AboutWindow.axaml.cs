using System;
using System.Linq;
using System.Text;
using App.Icons;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core;

/// <summary>
/// The product and the engine that serves it, and the licence texts of the third-party
/// components found next to the program.
/// </summary>
public partial class AboutWindow : Window
{
    /// <param name="info">The engine's answer to info; null when it did not answer.</param>
    /// <param name="why">Why there is no answer, shown in place of the engine details.</param>
    /// <param name="showLicences">Opens with the licence texts visible.</param>
    public AboutWindow(ServiceInfo? info, string? why, bool showLicences)
    {
        InitializeComponent();
        var name = typeof(AboutWindow).Assembly.GetName();
        Product.Text = name.Name + " " + name.Version;
        if (info != null)
        {
            Engine.Text = Localizer.Translate("about.engine", info.EngineVersion, info.ContractVersion);
            Capabilities.Text = Localizer.Translate("about.capabilities", string.Join(", ", info.Capabilities));
        }
        else
        {
            Engine.Text = Localizer.Translate("about.noengine", why ?? "");
            Capabilities.IsVisible = false;
        }

        // Only the components whose files ship in the program's folder are listed.
        string[] absent = ThirdPartyNotices.GetUnmatchedComponentNames(AppContext.BaseDirectory);
        var text = new StringBuilder();
        foreach (var component in ThirdPartyNotices.Components.Where(c => !absent.Contains(c.Name)))
        {
            text.AppendLine(component.Name + " — " + component.Licence);
            text.AppendLine(component.Copyright);
            text.AppendLine();
            text.AppendLine(component.Text);
            text.AppendLine();
        }
        Licences.Text = text.ToString();
        LicencesButton.IsChecked = showLicences;
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
