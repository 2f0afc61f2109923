using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using App.Core;
using App.Icons;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Shell;

public partial class MainWindow : Window
{
	/// <summary>
	/// Returns the chosen local path, or null if the picker is cancelled; a non-null
	/// SaveTargetChooser replaces the picker entirely. For "icon.ico" the default extension becomes
	/// "ico", and a name with no extension gives an empty one.
	/// </summary>
	private async Task<string?> ChooseResourceSaveTargetAsync(string fileName)
	{
		if (SaveTargetChooser != null)
		{
			return await SaveTargetChooser(fileName);
		}
		IStorageProvider storageProvider = StorageProvider;
		IStorageFile? file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
		{
			Title = Localizer.Translate("resource.save.title"),
			SuggestedFileName = fileName,
			DefaultExtension = Path.GetExtension(fileName).TrimStart('.'),
			ShowOverwritePrompt = true,
			FileTypeChoices = new FilePickerFileType[1]
			{
				new FilePickerFileType(Localizer.Translate("dlg.open.filter.all"))
				{
					Patterns = new string[1] { "*" }
				}
			}
		});
		return file?.Path.LocalPath;
	}

	/// <summary>
	/// Works like the resource picker, but lists the exe, dll and ocx patterns before the catch-all
	/// filter.
	/// </summary>
	private async Task<string?> ChoosePatchSaveTargetAsync(string fileName)
	{
		if (SaveTargetChooser != null)
		{
			return await SaveTargetChooser(fileName);
		}
		IStorageProvider storageProvider = StorageProvider;
		IStorageFile? file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
		{
			Title = Localizer.Translate("patch.save.title"),
			SuggestedFileName = fileName,
			DefaultExtension = Path.GetExtension(fileName).TrimStart('.'),
			ShowOverwritePrompt = true,
			FileTypeChoices = new FilePickerFileType[2]
			{
				new FilePickerFileType(Localizer.Translate("dlg.open.filter.vb6"))
				{
					Patterns = new string[3] { "*.exe", "*.dll", "*.ocx" }
				},
				new FilePickerFileType(Localizer.Translate("dlg.open.filter.all"))
				{
					Patterns = new string[1] { "*" }
				}
			}
		});
		return file?.Path.LocalPath;
	}

	/// <summary>
	/// Tool windows and panels are cleared before the service call, so the UI is already empty
	/// while that call is awaited.
	/// </summary>
	private async Task CloseDocumentAsync()
	{
		symbolListWindow?.Close();
		symbolListWindow = null;
		searchWindow?.Close();
		searchWindow = null;
		libraryFinderWindow?.Close();
		libraryFinderWindow = null;
		Graph.Reset();
		Calls.Reset();
		Hex.ResetDocument();
		Designer.Reset();
		ResourcesPanel.Reset();
		ShowSurface("");
		documentPath = "";
		bookmarkMargin?.SetLines(Array.Empty<int>(), Array.Empty<int>());
		bookmarkWindow?.SetDocument("", "");
		if (currentDocumentId != null)
		{
			// The id is copied and the field cleared before awaiting, so a second call made during
			// the await sees null and does not close the same document again.
			string documentId = currentDocumentId;
			currentDocumentId = null;
			await decompilerService.CloseDocumentAsync(new CloseDocumentRequest
			{
				DocumentId = documentId
			});
			AppendOutput(Localizer.Translate("log.closed"));
		}
	}

	/// <summary>
	/// Depth-first search for a procedure node. Inside a member group a child also matches as group
	/// name, underscore and child name, so group "Command1" with child "Click" matches
	/// "Command1_Click". An empty scopeName accepts any scope.
	/// </summary>
	private async Task<TreeNode?> ResolveMemberAsync(TreeNode node, string? groupName, string searchName, string scopeName)
	{
		await node.LoadChildrenAsync();
		bool isMemberGroup = NodeKinds.IsMemberGroup(node.Kind);
		string currentScope = isMemberGroup ? (groupName ?? "") : node.Name;
		foreach (TreeNode child in node.Children.ToList())
		{
			bool nameMatches = child.Name == searchName || (isMemberGroup && node.Name + "_" + child.Name == searchName);
			if (NodeKinds.IsProcedure(child.Kind) && nameMatches && (scopeName.Length == 0 || currentScope == scopeName))
			{
				// Each ancestor on the path to the match is expanded as the recursion returns.
				node.IsExpanded = true;
				return child;
			}
			if (child.HasChildren && !NodeKinds.IsFormat(child.Kind))
			{
				// The scope computed here becomes the group scope one level down; the wanted scope
				// is passed on unchanged.
				TreeNode? found = await ResolveMemberAsync(child, currentScope, searchName, scopeName);
				if (found != null)
				{
					node.IsExpanded = true;
					child.IsExpanded = true;
					return found;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Two failure replies are reported: a non-empty Error means the request was refused, and an
	/// empty NodeId means the address lies outside any tree node. Addresses are logged as eight hex
	/// digits, so 4198400 prints as 00401000.
	/// </summary>
	private async Task ResolveAddressAsync(ulong address)
	{
		using (CreateTraceScope())
		{
			if (currentDocumentId == null)
			{
				return;
			}
			Activate();
			ResolveAddressResponse result = await decompilerService.ResolveAddressAsync(new ResolveAddressRequest
			{
				DocumentId = currentDocumentId,
				Address = address
			});
			if (result.Error != "")
			{
				AppendOutput(Localizer.Translate("log.address.refused", address.ToString("X8"), result.Error, result.Message));
				StatusText = result.Message;
				return;
			}
			if (result.NodeId.Length == 0)
			{
				AppendOutput(Localizer.Translate("log.address.outside", address.ToString("X8"), result.Target, result.Message));
				StatusText = result.Message;
				return;
			}
			await ApplyResolvedAddressAsync(result);
		}
	}

	private async Task ApplyResolvedAddressAsync(ResolveAddressResponse response)
	{
		using (CreateTraceScope())
		{
			if (rootNode == null || response.NodeId.Length == 0)
			{
				return;
			}
			// Loads the target node only when it is not already the one in selectedNode.
			bool notFound = selectedNode?.Id != response.NodeId;
			if (notFound)
			{
				notFound = !await ResolveNodeAsync(rootNode, response.NodeId);
			}
			if (notFound)
			{
				AppendOutput(Localizer.Translate("log.node.notintree", response.NodeId));
				return;
			}
			// The requested view is adopted only if selectedNode offers it; otherwise the current
			// view is kept.
			if (response.View.Length != 0 && selectedView != response.View && selectedNode != null && selectedNode.Views.Contains(response.View))
			{
				selectedView = (requestedView = response.View);
				SyncViewChecks();
			}
			await RefreshViewAsync();
			// response.Line is zero-based and the editor's lines are one-based, hence the +1. A
			// line of -1 or one at or past LineCount leaves the caret alone and reports no caret.
			if (response.Line >= 0 && response.Line < Editor.Document.LineCount)
			{
				DocumentLine lineByNumber = Editor.Document.GetLineByNumber(response.Line + 1);
				Editor.CaretOffset = lineByNumber.Offset;
				Editor.Select(lineByNumber.Offset, lineByNumber.Length);
				// Post queues the scroll on the UI dispatcher instead of running it immediately.
				Dispatcher.UIThread.Post(() => Editor.ScrollToLine(response.Line + 1));
				StatusText = Localizer.Translate("status.address.reached", response.Address.ToString("X8"), response.NodeName, response.Line + 1);
			}
			else
			{
				StatusText = Localizer.Translate("status.address.nocaret", response.Address.ToString("X8"), response.NodeName);
			}
			AppendOutput(Localizer.Translate("log.address.reached", response.Address.ToString("X8"), response.NodeName, response.Offset, response.View, (response.Line >= 0) ? Localizer.Translate("log.address.line", response.Line + 1) : Localizer.Translate("log.address.nocaret")));
			// History is pushed only after a successful jump; every failure path returns earlier.
			PushNavigationHistory();
		}
	}

	private async Task ToggleBookmarkAsync(Bookmark? bookmark)
	{
		using (CreateTraceScope())
		{
			if (bookmark == null || currentDocumentId == null || rootNode == null)
			{
				return;
			}
			Activate();
			// Address-anchored bookmarks fall back to the node-id path when canResolveAddress is
			// false. On the address path, history is pushed by ApplyResolvedAddressAsync only if
			// the jump succeeds.
			if (bookmark.Anchor == "address" && canResolveAddress)
			{
				await ResolveAddressAsync(bookmark.Address);
				ApplyBookmarkDecorations();
				return;
			}
			bool notFound = selectedNode?.Id != bookmark.NodeId;
			if (notFound)
			{
				notFound = !await ResolveNodeAsync(rootNode, bookmark.NodeId);
			}
			if (notFound)
			{
				AppendOutput(Localizer.Translate("log.bookmark.unresolved", bookmark.Label, bookmark.NodeId));
				StatusText = Localizer.Translate("status.bookmark.unresolved", bookmark.Label);
				return;
			}
			if (bookmark.View.Length != 0 && selectedView != bookmark.View && selectedNode != null && selectedNode.Views.Contains(bookmark.View))
			{
				selectedView = (requestedView = bookmark.View);
				SyncViewChecks();
			}
			await RefreshViewAsync();
			PushNavigationHistory();
		}
	}
}
