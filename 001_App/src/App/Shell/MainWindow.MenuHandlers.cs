/*
 * Handles menu commands and tree selection for the main window. The form-image export asks the
 * service for a designer layout of the node stored in selectedNode, renders it with LayoutReader
 * and writes the PNG to a path the user picks. It reports each failure step through the status
 * text, the output log and a notice. The search, bytes, symbols and bookmark handlers only wrap
 * their async calls so that a failure is logged and shown. The selection handler sets selectedNode
 * and picks a view the node offers before refreshing and recording history, so export always works
 * on the last selected node.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JallaNex.Decompiler.Service.Contract.Dto;
using App.Core;
using App.Icons;
using Bookmarks;
using Sessions;
using Prompts;

namespace App.Shell;

public partial class MainWindow : Window, IDocumentHost, ILicenceAware, IStatusReporter, IAddressNavigator, ISearchable, IFolderHost
{
    /// <summary>Save the selected designer form as an image.</summary>
    private async void OnExportFormImageClicked(object? sender, RoutedEventArgs e)
    {
        using AddressResolverScope scope = this.CreateTraceScope();
        // Export runs only with a document open and while canShowDesignerLayout is set; otherwise the
        // click does nothing.
        if (this.currentDocumentId == null || !this.canShowDesignerLayout)
            return;
        TreeNode? node = this.selectedNode;
        // The layout is requested only for the node kept in selectedNode, and only if that node
        // offers the designer view.
        if (node == null || !node.Views.Contains("designer"))
            return;
        GetDesignerLayoutRequest request = new()
        {
            DocumentId = this.currentDocumentId,
            NodeId = node.Id,
            CodePage = this.renderPreferences.CodePage
        };
        GetDesignerLayoutResponse response = await this.decompilerService.GetDesignerLayoutAsync(request, default);
        this.ShowDiagnostics(response.Diagnostics);
        // Either an Error text or a null Layout stops the export before anything is rendered, and
        // the service's Message is shown to the user.
        if (response.Error != "" || response.Layout is null)
        {
            this.StatusText = Localizer.Translate("status.formimage.refused", response.Error);
            this.AppendOutput(Localizer.Translate("log.formimage.refused", node.Name, response.Error, response.Message));
            await this.ShowNoticeAsync(Localizer.Translate("formimage.refused.title"), response.Message);
            return;
        }

        // A layout that fails to render (Ok false) stops here, so the user is never asked for a
        // save path when there is nothing to write.
        LayoutReader.LayoutResult layout = LayoutReader.Render(response.Layout);
        if (!layout.Ok)
        {
            this.StatusText = Localizer.Translate("status.formimage.empty");
            this.AppendOutput(Localizer.Translate("log.formimage.empty", node.Name, layout.Note));
            await this.ShowNoticeAsync(Localizer.Translate("formimage.refused.title"), layout.Note);
            return;
        }

        // A null result means the save dialog was cancelled; only the status text changes and
        // nothing is written.
        string? path = await this.ChooseSaveTargetAsync(MainWindow.ToFileName(node.Name));
        if (path is null)
        {
            this.StatusText = Localizer.Translate("status.formimage.canceled");
            return;
        }

        // Any exception from writing the file, such as a missing folder or denied access, is
        // caught and reported with the path and the exception message.
        try
        {
            File.WriteAllBytes(path, layout.Png);
        }
        catch (Exception ex)
        {
            this.StatusText = Localizer.Translate("status.formimage.failed");
            this.AppendOutput(Localizer.Translate("log.formimage.failed", path, ex.Message));
            await this.ShowNoticeAsync(Localizer.Translate("formimage.failed.title"), Localizer.Translate("patch.failed.body", path, ex.Message));
            return;
        }

        // The status line gets the node name, the pixel size and only the file name, while the log
        // gets the byte count and the full path.
        this.StatusText = Localizer.Translate("status.formimage.done", node.Name, layout.Size.Width, layout.Size.Height, Path.GetFileName(path));
        this.AppendOutput(Localizer.Translate("log.formimage.done", layout.Png.Length, path));
        this.AppendOutput("      " + layout.Note);

        // A partial layout is still saved; the notice comes after the file is written and appends
        // the renderer's note.
        if (!layout.Complete)
            await this.ShowNoticeAsync(Localizer.Translate("formimage.partial.title"),
                Localizer.Translate("formimage.partial.body", node.Name) + "\n\n" + layout.Note);
    }

    /// <summary>
    /// Any exception from the search call is caught: the log gets the exception type and message,
    /// and the notice shows the full ToString text including the stack trace. The bytes, symbols
    /// and bookmark handlers below follow the same pattern.
    /// </summary>
    private async void OnSearchClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            await this.OpenSearchAsync(null, null);
        }
        catch (Exception ex)
        {
            this.AppendOutput(Localizer.Translate("log.search.failed", ex.GetType().Name, ex.Message));
            await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.search.failed"), ex.ToString());
        }
    }

    private async void OnBytesClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            await this.ShowBytesAsync();
        }
        catch (Exception ex)
        {
            this.AppendOutput(Localizer.Translate("log.bytes.failed", ex.GetType().Name, ex.Message));
            await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.bytes.failed"), ex.ToString());
        }
    }

    private async void OnSymbolsClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            await this.OpenSymbolListAsync(null, null);
        }
        catch (Exception ex)
        {
            this.AppendOutput(Localizer.Translate("log.symbols.failed", ex.GetType().Name, ex.Message));
            await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.symbols.failed"), ex.ToString());
        }
    }

    private async void OnToggleBookmarkClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            await this.SetBookmarkAsync();
        }
        catch (Exception ex)
        {
            this.AppendOutput(Localizer.Translate("log.bookmark.failed", ex.GetType().Name, ex.Message));
            await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.bookmark.failed"), ex.ToString());
        }
    }

    /// <summary>Project pane — follow the selected document node.</summary>
    private async void OnSelectionChangedAsync(object? sender, SelectionChangedEventArgs e)
    {
        if (this.currentDocumentId == null)
            return;
        // A null selection or an item that is not a TreeNode leaves selectedNode at its previous
        // value.
        TreeNode? mNode = this.Tree.SelectedItem as TreeNode;
        if (mNode == null)
            return;
        // The selected node is stored before the view checks, so the export handler sees it as
        // selectedNode.
        this.selectedNode = mNode;
        UpdateViewAvailability(mNode);
        UpdateMenuEnabled();
        // Only the views this node offers count as available.
        List<ViewItem> list = this.contractViews.Where((ViewItem x) => x.IsAvailable).ToList();
        if (list.Count > 0)
        {
            // requestedView is not changed here, so it is restored once a node offers it again.
            // For example, a node offering only "code" moves selectedView to "code", and a later
            // node offering "designer" switches back to "designer" when that is the requested
            // view.
            if (this.selectedView != this.requestedView && list.Any((ViewItem x) => x.Id == this.requestedView))
            {
                this.selectedView = this.requestedView;
                SyncViewChecks();
            }
            else if (!list.Any((ViewItem x) => x.Id == this.selectedView))
            {
                // The old label is read before selectedView is overwritten, so the log can show
                // both the old and the new view; a view without a label is logged by its id.
                string text = this.contractViews.FirstOrDefault((ViewItem v) => v.Id == this.selectedView)?.Label ?? this.selectedView;
                this.selectedView = list[0].Id;
                SyncViewChecks();
                this.AppendOutput(Localizer.Translate("log.view.switched", mNode.Name, text, this.contractViews.FirstOrDefault((ViewItem v) => v.Id == this.selectedView)?.Label ?? this.selectedView));
            }
        }
        // The view is refreshed even when the node offers no views, in which case selectedView
        // keeps its old value. The history entry is pushed only after the refresh finishes.
        await this.RefreshViewAsync();
        this.PushNavigationHistory();
    }
}
