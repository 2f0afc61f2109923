/*
 * Commands on the main window that find references for the symbol or procedure at the caret, jump
 * to a symbol named by a "name:line:column" string, turn the disassembly line under the caret into
 * an address target, apply edited options, build the list of symbol scopes, and pick save
 * locations. Most of these commands do nothing unless a document is open (currentDocumentId set).
 * Reference lookups all end in FindReferencesAsync, keyed by SymbolId when a code segment is known
 * and by NodeId otherwise. The two save choosers use injected delegates when they are set and the
 * platform storage pickers otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Core;
using App.Icons;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Shell;

public partial class MainWindow : Window, global::Prompts.IDocumentHost, ILicenceAware, global::Sessions.IStatusReporter, IAddressNavigator, ISearchable, IFolderHost
{
    /// <summary>
    /// Tries the most specific target first: the symbol under the caret, then the selected
    /// procedure node, and shows a notice only when neither applies.
    /// </summary>
    internal async Task AnalyzeCaretAsync()
    {
        if (currentDocumentId == null)
        {
            return;
        }
        if (!canFindReferences)
        {
            await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.xrefs.unavailable.title"), Localizer.Translate("notice.xrefs.unavailable.body"));
            return;
        }
        if (this.currentCode != null && this.currentCode.SegmentsComplete)
        {
            Caret caret = this.Editor.TextArea.Caret;
            // The caret is 1-based and segments are 0-based. The second lookup, one column to the
            // left, still finds a token when the caret sits just after its last character.
            CodeSegmentDto? codeSegmentDto = (this.FindSegmentAt(caret.Line - 1, caret.Column - 1) ?? this.FindSegmentAt(caret.Line - 1, caret.Column - 2));
            if (codeSegmentDto != null && codeSegmentDto.SymbolId.Length != 0)
            {
                await FindReferencesAsync(new GetReferencesRequest
                {
                    DocumentId = currentDocumentId,
                    SymbolId = codeSegmentDto.SymbolId
                });
                return;
            }
        }
        // This fallback also covers a caret on plain text or on a segment with an empty SymbolId.
        if (this.selectedNode != null && NodeKinds.IsProcedure(this.selectedNode.Kind))
        {
            await FindReferencesAsync(new GetReferencesRequest
            {
                DocumentId = currentDocumentId,
                NodeId = this.selectedNode.Id
            });
            return;
        }
        await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.analyze.nothing.title"), Localizer.Translate("notice.analyze.nothing.body"));
    }

    private async Task NavigateToSymbolAsync(string symbolSpec)
    {
        if (currentDocumentId == null || this.rootNode == null)
        {
            return;
        }
        string[] parts = symbolSpec.Split(':');
        string resolvedName = parts[0];
        int line = ((parts.Length >= 3 && int.TryParse(parts[1], out var parsedLine)) ? parsedLine : (-1));
        int column = ((parts.Length >= 3 && int.TryParse(parts[2], out var parsedColumn)) ? parsedColumn : (-1));
        string scope = ((!resolvedName.Contains('.')) ? "" : resolvedName.Substring(0, resolvedName.IndexOf('.')));
        string member = (resolvedName.Contains('.') ? resolvedName.Substring(resolvedName.IndexOf('.') + 1) : resolvedName);
        TreeNode? foundNode = await ResolveMemberAsync(this.rootNode, null, member, scope);
        if (foundNode == null)
        {
            AppendOutput(Localizer.Translate("log.analyze.notfound", resolvedName));
            return;
        }
        this.Tree.SelectedItem = foundNode;
        this.selectedNode = foundNode;
        UpdateViewAvailability(foundNode);
        // The view is refreshed before the caret moves, so the offset is computed against the
        // newly shown text.
        await RefreshViewAsync();
        if (line >= 0)
        {
            // The parsed line is 0-based, hence line + 1 for GetLineByNumber. The column is
            // clamped to the line length. A line past the end leaves the caret where it is, but
            // the caret analysis below still runs.
            if (line < this.Editor.Document.LineCount)
            {
                DocumentLine lineByNumber = this.Editor.Document.GetLineByNumber(line + 1);
                this.Editor.CaretOffset = lineByNumber.Offset + Math.Min(column, lineByNumber.Length);
            }
            await AnalyzeCaretAsync();
        }
        else
        {
            // Without a position, references are looked up for the whole resolved node.
            await FindReferencesAsync(new GetReferencesRequest
            {
                DocumentId = currentDocumentId,
                NodeId = foundNode.Id
            });
        }
    }

    private async Task FindSymbolReferencesAsync(string symbolId)
    {
        if (currentDocumentId != null && !string.IsNullOrEmpty(symbolId))
        {
            // The window is activated first, so the results show up in front when the request
            // starts from another window.
            Activate();
            await FindReferencesAsync(new GetReferencesRequest
            {
                DocumentId = currentDocumentId,
                SymbolId = symbolId
            });
        }
    }

    /// <summary>
    /// Returns the kind of target plus an address. The address is non-zero only when the service
    /// resolves the caret line to a method.
    /// </summary>
    private async Task<(string, ulong)> ResolveCaretProcedureAsync()
    {
        // Only a visible disassembly view, with address lookup offered, can yield an address. Every
        // other case falls back to ("procedure", 0).
        if (!this.canResolveAddress || currentDocumentId == null || this.selectedView != "disassembly" || !this.Editor.IsVisible)
        {
            return ("procedure", 0ul);
        }
        DocumentLine lineByNumber;
        string text;
        try
        {
            lineByNumber = this.Editor.Document.GetLineByNumber(this.Editor.TextArea.Caret.Line);
            text = this.Editor.Document.GetText(lineByNumber);
        }
        catch (Exception)
        {
            return ("procedure", 0ul);
        }
        int spaceIndex = text.IndexOf(' ');
        // The token is the text before the first space. For "00401000 push ebp" it is "00401000".
        // A line that starts with a space yields an empty token and so falls back.
        string token = ((spaceIndex < 0) ? text : text.Substring(0, spaceIndex)).Trim();
        if (token.Length == 0)
        {
            return ("procedure", 0ul);
        }
        ResolveAddressResponse resolveAddressResponse = await this.decompilerService.ResolveAddressAsync(new ResolveAddressRequest
        {
            DocumentId = currentDocumentId,
            Text = token
        });
        // Any error, or a target other than a method, falls back to procedure.
        if (resolveAddressResponse.Error != "" || resolveAddressResponse.Target != "method")
        {
            return ("procedure", 0ul);
        }
        return ("address", resolveAddressResponse.Address);
    }

    private async Task ApplyOptionsAsync(EditorOptions? options)
    {
        if (options == null)
        {
            return;
        }
        // Both flags are taken before the fields are overwritten below, because they compare the
        // new options with the old ones.
        bool renderChanged = !options.Render.IsEqualTo(this.renderPreferences);
        // Two local engines never count as a change. Two remote engines count only when their URLs
        // differ, ignoring case.
        bool engineChanged = options.Engine.IsRemote != this.engine.IsRemote || (options.Engine.IsRemote && !string.Equals(options.Engine.Url, this.engine.Url, StringComparison.OrdinalIgnoreCase));
        this.renderPreferences = options.Render;
        this.renderPreferences.WriteTo(this.settingsStore);
        ColorSettings.SetColorOverrides(this.settingsStore, options.Colors);
        options.Engine.WriteTo(this.settingsStore);
        // A failed save is logged only, and the new settings are still applied to this session.
        string error = this.settingsStore.Save();
        if (error.Length != 0)
        {
            AppendOutput(Localizer.Translate("log.options.savefailed", error));
        }
        ColorPalette.Apply(ColorSettings.GetColorScheme(this.settingsStore));
        this.Editor.TextArea.TextView.Redraw();
        if (!string.Equals(options.Language, LanguageCatalog.Current.Language, StringComparison.OrdinalIgnoreCase))
        {
            // Posted, so the language switch runs after this method has finished updating the
            // view.
            Dispatcher.UIThread.Post(() => ApplyLanguage(options.Language));
        }
        AppendOutput(Localizer.Translate("log.options.applied", this.renderPreferences.IndentSize, Localizer.Translate(this.renderPreferences.ReconstructWith ? "options.on" : "options.off")));
        // An engine switch takes precedence over a render refresh, so at most one of them runs.
        if (engineChanged)
        {
            await SwitchEngineAsync(options.Engine);
        }
        else if (renderChanged)
        {
            await RefreshViewAsync();
        }
    }

    /// <summary>
    /// The "root" item is always first, even when no document is open, so the list is never empty.
    /// </summary>
    private async Task<IReadOnlyList<SymbolListItem>> BuildSymbolScopesAsync()
    {
        List<SymbolListItem> items = new List<SymbolListItem>();
        items.Add(new SymbolListItem("root", Localizer.Translate("symlist.scope.all", GetDocumentTitle())));
        if (currentDocumentId != null && this.rootNode != null)
        {
            // The children are copied before iterating, because loading a node with LoadChildrenAsync() can change
            // the collections.
            foreach (TreeNode group in this.rootNode.Children.ToList())
            {
                // Format groups are skipped. Any other group is loaded before its children are
                // read, because a group that has not been loaded would show no children.
                if (NodeKinds.IsFormat(group.Kind))
                {
                    continue;
                }
                await group.LoadChildrenAsync();
                foreach (TreeNode child in group.Children.ToList())
                {
                    string kind = child.Kind;
                    // Only these four kinds become scopes, and only one level below each group.
                    if (kind == "form" || kind == "class" || kind == "module" || kind == "usercontrol")
                    {
                        items.Add(new SymbolListItem(child.Id, Localizer.Translate("symlist.scope.item", group.Name, child.Name), child));
                    }
                }
            }
        }
        return items;
    }

    private async Task<string?> ChooseSaveFolderAsync()
    {
        // A set delegate replaces the picker entirely, and its result is returned unchanged.
        if (SaveFolderChooser != null)
        {
            return await SaveFolderChooser();
        }
        IReadOnlyList<IStorageFolder> storageFolders = await this.StorageProvider!.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Localizer.Translate("resource.saveall.title"),
            AllowMultiple = false
        });
        // A cancelled picker returns an empty list, which gives null here.
        return storageFolders.FirstOrDefault()?.Path.LocalPath;
    }

    private async Task<string?> ChooseSaveTargetAsync(string fileName)
    {
        if (SaveTargetChooser != null)
        {
            return await SaveTargetChooser(fileName);
        }
        IStorageFile? storageFile = await this.StorageProvider!.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Localizer.Translate("formimage.save.title"),
            SuggestedFileName = fileName,
            DefaultExtension = "png",
            ShowOverwritePrompt = true,
            FileTypeChoices = new FilePickerFileType[1]
            {
                new FilePickerFileType(Localizer.Translate("formimage.filter"))
                {
                    Patterns = new string[1] { "*.png" }
                }
            }
        });
        // Null when the user cancels. The dialog asks before overwriting an existing file.
        return storageFile?.Path.LocalPath;
    }
}
