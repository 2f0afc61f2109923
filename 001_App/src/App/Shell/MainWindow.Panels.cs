/*
 * Runs the window's inspection commands: rename at a location, the API browser, raw bytes at an
 * address, call and control-flow graphs, and go-to-address. Each command checks in order for an
 * open document, the feature flags it needs and a suitable selected node, and stops at the first
 * failed check with a notice. The byte, graph and address commands then switch the shared view
 * fields and refresh the view. Failures are reported through AppendOutput, StatusText or
 * NoticeDialog.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;
using App.Core;
using App.Icons;
using Bookmarks;

namespace App.Shell
{
    public partial class MainWindow : Window, Prompts.IDocumentHost, ILicenceAware, Sessions.IStatusReporter, IAddressNavigator, ISearchable, IFolderHost
    {
        /// <summary>
        /// Being async void, callers cannot await or catch this, so every failure from
        /// RenameSelectedAsync is handled here. The short type name and message go to the output
        /// log, and the full ex.ToString() text is shown in a notice.
        /// </summary>
        private async void RevealLocation(int line, int column)
        {
            try
            {
                await this.RenameSelectedAsync(line, column);
            }
            catch (Exception ex)
            {
                this.AppendOutput(Localizer.Translate("log.rename.failed", new object[] { ex.GetType().Name, ex.Message }));
                await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.rename.failed"), ex.ToString());
            }
        }
        /// <summary>
        /// Takes one of three paths: a notice when the API browser is unavailable, reuse of the
        /// open browser, or creation of a new one. Null or empty names are skipped only when
        /// reusing; a new window gets them as they are.
        /// </summary>
        private async Task OpenApiBrowserAsync(string typeName, string memberName)
        {
            if (!this.canBrowseApi)
            {
                await NoticeDialog.ShowNotice(this, Localizer.ApiBrowserUnavailableTitle, Localizer.Translate("notice.apibrowser.unavailable.body", new object[] { "api-browser" }));
                return;
            }
            if (this.apiBrowserWindow != null)
            {
                this.apiBrowserWindow.Activate();
                if (!string.IsNullOrEmpty(typeName))
                {
                    // The type selection is awaited before the member search text is set, so the
                    // search applies after the entry changes.
                    await this.apiBrowserWindow.SelectEntryByIdAsync(typeName);
                }
                if (!string.IsNullOrEmpty(memberName))
                {
                    this.apiBrowserWindow.SetSearchText(memberName);
                }
                return;
            }
            // Only one browser is kept; its Closed handler clears apiBrowserWindow so the next call
            // opens a new window instead of activating a closed one.
            ApiBrowserWindow browser = new ApiBrowserWindow(this.decompilerService, typeName, memberName);
            this.apiBrowserWindow = browser;
            browser.Closed += (sender, e) => this.apiBrowserWindow = null;
            browser.Show(this);
            this.AppendOutput(Localizer.Translate("log.apibrowser.opened"));
        }
        /// <summary>
        /// The trace scope wraps every branch, including the awaited service call and view refresh.
        /// </summary>
        private async Task ShowBytesAsync()
        {
            using (this.CreateTraceScope())
            {
                if (this.currentDocumentId == null)
                {
                    await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.nodocument.title"), Localizer.Translate("notice.bytes.nodoc.body"));
                }
                else if (!this.canShowHex || !this.canResolveAddress)
                {
                    // Continues only when both canShowHex and canResolveAddress are set.
                    await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.bytes.unavailable.title"), Localizer.Translate("notice.bytes.unavailable.body", new object[] { "hex", "address-lookup" }));
                }
                else if (this.selectedNode?.Address == null)
                {
                    // The node may be null here as well as its Address, so the name in the message
                    // falls back to an empty string.
                    await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.bytes.noaddress.title"), Localizer.Translate("notice.bytes.noaddress.body", new object[] { this.selectedNode?.Name ?? "" }));
                }
                else
                {
                    // Reaching this branch means selectedNode and its Address are both non-null.
                    ulong address = this.selectedNode.Address.Value;
                    ResolveAddressResponse resolveAddressResponse = await this.decompilerService.ResolveAddressAsync(new ResolveAddressRequest
                    {
                        DocumentId = this.currentDocumentId,
                        Address = address
                    });
                    // A non-empty Error means the service refused the address; its Message then
                    // becomes the status text.
                    if (resolveAddressResponse.Error != "")
                    {
                        // X8 pads to at least eight hex digits, so address 0x401000 prints as
                        // 00401000 and wider values print in full.
                        this.AppendOutput(Localizer.Translate("log.address.refused", new object[] { address.ToString("X8"), resolveAddressResponse.Error, resolveAddressResponse.Message }));
                        this.StatusText = resolveAddressResponse.Message;
                    }
                    else if (!resolveAddressResponse.FileOffset.HasValue)
                    {
                        this.AppendOutput(Localizer.Translate("log.bytes.nooffset", new object[] { address.ToString("X8"), resolveAddressResponse.Message }));
                        this.StatusText = Localizer.Translate("status.bytes.nooffset", new object[] { address.ToString("X8") });
                    }
                    else
                    {
                        // Both view fields are set to the hex view, and the refresh is awaited
                        // before SelectOffsetAsync, so the offset is selected in the hex view
                        // after the refresh has run.
                        this.selectedView = this.requestedView = "client:hex";
                        this.SyncViewChecks();
                        await this.RefreshViewAsync();
                        await this.Hex.SelectOffsetAsync(resolveAddressResponse.FileOffset.Value);
                        this.StatusText = Localizer.Translate("status.bytes.reached", new object[] { this.selectedNode.Name, address.ToString("X8"), resolveAddressResponse.FileOffset.Value.ToString("X8"), resolveAddressResponse.SectionName });
                        this.AppendOutput(Localizer.Translate("log.bytes.reached", new object[] { this.selectedNode.Name, address.ToString("X8"), resolveAddressResponse.FileOffset.Value.ToString("X8"), resolveAddressResponse.SectionName }));
                    }
                }
            }
        }
        /// <summary>
        /// Shares the "client:graph" view with ShowControlFlowAsync; showsCallGraph decides which
        /// graph that view holds.
        /// </summary>
        private async Task ShowCallGraphAsync()
        {
            if (this.currentDocumentId == null)
            {
                await NoticeDialog.ShowNotice(this, Localizer.CallGraphNoDocumentTitle, Localizer.CallGraphNoDocumentBody);
                return;
            }
            // The call graph needs at least one of canFindReferences or canShowCallGraph.
            if (!this.canFindReferences && !this.canShowCallGraph)
            {
                await NoticeDialog.ShowNotice(this, Localizer.CallGraphUnavailableTitle, Localizer.Translate("notice.callgraph.unavailable.body", new object[] { "xrefs" }));
                return;
            }
            // The node check here goes through IsTreeNodeEnabled, while control flow checks the
            // procedure kind directly.
            if (!this.IsTreeNodeEnabled(this.selectedNode))
            {
                await NoticeDialog.ShowNotice(this, Localizer.CallGraphNoProcedureTitle, Localizer.CallGraphNoProcedureBody);
                return;
            }
            // True selects the call graph; it must be set before RefreshViewAsync runs.
            this.showsCallGraph = true;
            this.selectedView = this.requestedView = "client:graph";
            this.SyncViewChecks();
            await this.RefreshViewAsync();
            this.AppendOutput(Localizer.Translate("log.callgraph.shown", new object[] { this.FindOwningGroupName(this.selectedNode), this.selectedNode.Name }));
        }
        private async Task ShowControlFlowAsync()
        {
            if (this.currentDocumentId == null)
            {
                await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.nodocument.title"), Localizer.Translate("notice.controlflow.nodoc.body"));
                return;
            }
            if (!this.canShowControlFlow)
            {
                await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.controlflow.unavailable.title"), Localizer.Translate("notice.controlflow.unavailable.body", new object[] { "control-flow" }));
                return;
            }
            // Null is checked first, so Kind is only read on a real node.
            if (this.selectedNode == null || !NodeKinds.IsProcedure(this.selectedNode.Kind))
            {
                await NoticeDialog.ShowNotice(this, Localizer.GraphNoProcedureTitle, Localizer.GraphNoProcedureBody);
                return;
            }
            // False makes the shared graph view show control flow instead of the call graph.
            this.showsCallGraph = false;
            this.selectedView = this.requestedView = "client:graph";
            this.SyncViewChecks();
            await this.RefreshViewAsync();
            this.AppendOutput(Localizer.Translate("log.controlflow.shown", new object[] { this.selectedNode.Name }));
        }
        /// <summary>
        /// Opens a modal dialog prefilled with target. The result is applied only when the dialog
        /// returns true and has a non-null Result.
        /// </summary>
        private async Task GotoAddressAsync(string target)
        {
            if (this.currentDocumentId == null)
            {
                await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.nodocument.title"), Localizer.Translate("notice.goto.nodoc.body"));
                return;
            }
            if (!this.canResolveAddress)
            {
                await NoticeDialog.ShowNotice(this, Localizer.Translate("notice.goto.unavailable.title"), Localizer.Translate("notice.goto.unavailable.body", new object[] { "address-lookup" }));
                return;
            }
            SearchDialog dialog = new SearchDialog(this.decompilerService, this.currentDocumentId, target);
            if (!string.IsNullOrEmpty(target))
            {
                // The handler is attached before ShowDialog so the Address field gets focus once
                // the window opens; it is added only when a target was passed in.
                dialog.Opened += (sender, e) => dialog.Address.Focus();
            }
            if (await dialog.ShowDialog<bool>(this) && dialog.Result != null)
            {
                // Awaited so any failure in applying the result surfaces to this method's caller.
                await this.ApplyResolvedAddressAsync(dialog.Result);
            }
        }
    }
}
