using System.Collections.ObjectModel;
using System.ComponentModel;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core;

/// <summary>
/// A node of the document tree. Children are fetched from the engine on first expansion; until
/// then a node that has children holds one placeholder so the tree shows its expander.
/// </summary>
public sealed class TreeNode : INotifyPropertyChanged
{
    private readonly TreeNodeDto dto;
    private readonly Func<string, Task<TreeNodeDto[]>> fetchChildren;
    private Task? loading;
    private bool isExpanded;

    public TreeNode(TreeNodeDto dto, Func<string, Task<TreeNodeDto[]>> fetchChildren, TreeNode? parent = null)
    {
        this.dto = dto;
        this.fetchChildren = fetchChildren;
        Parent = parent;
        if (dto.HasChildren)
            Children.Add(new TreeNode(new TreeNodeDto { Name = "…" }, fetchChildren, this));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id => dto.Id;
    public string Kind => dto.Kind;
    public string Name => dto.Name;
    public string[] Views => dto.Views;
    public ulong? Address => dto.Address;
    public bool HasChildren => dto.HasChildren;
    public TreeNode? Parent { get; }
    public ObservableCollection<TreeNode> Children { get; } = new();

    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            if (isExpanded == value)
                return;
            isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            if (value)
                _ = LoadChildrenAsync();
        }
    }

    /// <summary>Fetches the children once; later calls wait for the same load.</summary>
    public Task LoadChildrenAsync() => loading ??= FetchAsync();

    /// <summary>Fetches the loaded part of the subtree again, e.g. after a rename, keeping what was expanded.</summary>
    public async Task ReloadAsync()
    {
        if (loading == null)
            return;
        var expanded = new HashSet<string>();
        CollectExpanded(this, expanded);
        loading = null;
        await ExpandAsync(this, expanded);
    }

    private static void CollectExpanded(TreeNode node, HashSet<string> ids)
    {
        foreach (TreeNode child in node.Children.Where(child => child.IsExpanded))
        {
            ids.Add(child.Id);
            CollectExpanded(child, ids);
        }
    }

    private static async Task ExpandAsync(TreeNode node, HashSet<string> ids)
    {
        await node.LoadChildrenAsync();
        foreach (TreeNode child in node.Children.Where(child => ids.Contains(child.Id)).ToList())
        {
            await ExpandAsync(child, ids);
            child.IsExpanded = true;
        }
    }

    private async Task FetchAsync()
    {
        if (!dto.HasChildren)
            return;
        TreeNodeDto[] nodes = await fetchChildren(dto.Id);
        Children.Clear();
        foreach (TreeNodeDto node in nodes)
            Children.Add(new TreeNode(node, fetchChildren, this));
    }

    public override string ToString() => Name;
}
