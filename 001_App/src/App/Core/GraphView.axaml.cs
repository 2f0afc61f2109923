using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Bookmarks;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;
using Sessions;

namespace App.Core;

/// <summary>
/// Control-flow graph of one procedure, read with GetControlFlowAsync and drawn by
/// ControlFlowCanvas. The disassembly and p-code modes cut the procedure's listing into blocks with
/// BlockSlicer. Double-clicking a block with an address opens its code in the host.
/// </summary>
public partial class GraphView : UserControl
{
    private IDecompilerService? _svc;
    private IStatusReporter? _host;
    private int _loadGen;

    public GraphView()
    {
        InitializeComponent();
        Canvas.BlockDoubleClicked += OnBlockDoubleClicked;
    }

    public void AttachServices(IDecompilerService svc, IStatusReporter host)
    {
        _svc = svc;
        _host = host;
    }

    /// <summary>How blocks are filled (--cfg-render, --cfg-shape); applies from the next load.</summary>
    public ViewKind BlockMode { get; set; } = ViewKind.Pseudocode;

    public async Task<GetControlFlowResponse?> LoadAsync(string documentId, string nodeId, string title)
    {
        if (_svc == null) return null;
        // Only the latest load may fill the canvas.
        int gen = ++_loadGen;
        Title.Text = title;
        var response = await _svc.GetControlFlowAsync(new GetControlFlowRequest { DocumentId = documentId, NodeId = nodeId });
        if (gen != _loadGen) return response;
        if (response.Error != "" || response.Graph is null)
        {
            Canvas.Graph = null;
            // Same texts as the hex view's licence refusals.
            Note.Text = HexEditor.RefusalNote(response.Error, response.Message, "cfg.licence");
            return response;
        }

        var graph = response.Graph;
        string note = graph.Note;
        ViewKind mode = BlockMode;
        BlockSlicer.SliceLayout? slices = null;
        if (mode == ViewKind.Assembly || mode == ViewKind.PCode)
        {
            // A procedure whose blocks carry p-code offsets and no address is p-code: its blocks
            // are cut from the p-code listing instead of the disassembly.
            bool pcode = mode == ViewKind.PCode || graph.Blocks.All(b => b.Address == null && b.PcodeOffset != null);
            mode = pcode ? ViewKind.PCode : ViewKind.Assembly;
            var listing = await _svc.DecompileAsync(new DecompileRequest { DocumentId = documentId, NodeId = nodeId, View = pcode ? ViewIds.Pcode : ViewIds.Disassembly });
            if (gen != _loadGen) return response;
            if (listing.Error == "" && listing.Code != null)
            {
                slices = pcode ? BlockSlicer.BuildByPcodeOffset(graph, listing.Code) : BlockSlicer.BuildByAddress(graph, listing.Code);
                note = note + (note.Length != 0 ? " " : "") + SliceNotes.DescribeSlices(slices);
            }
        }
        Canvas.BlockMode = mode;
        Canvas.RawSlices = slices?.ByBlock;
        Canvas.Graph = graph;
        Note.Text = note;
        return response;
    }

    /// <summary>Selects a block (--cfg-block) and scrolls it into view.</summary>
    public void SelectBlock(int blockId)
    {
        var rect = Canvas.SelectBlock(blockId);
        if (rect.HasValue) Canvas.BringIntoView(rect.Value);
    }

    public void Reset()
    {
        _loadGen++;
        Canvas.Graph = null;
        Canvas.RawSlices = null;
        Title.Text = "";
        Note.Text = "";
    }

    /// <summary>Plus and minus zoom the graph, 0 restores its size.</summary>
    public bool HandleKey(Key key)
    {
        double? zoom = ZoomKeys.Apply(key, Canvas.Zoom);
        if (zoom != null)
            Canvas.Zoom = zoom.Value;
        return zoom != null;
    }

    private async void OnBlockDoubleClicked(object? sender, ControlFlowBlockDto? block)
    {
        if (_host == null || block?.Address == null) return;
        await _host.HandleId(block.Address.Value);
    }
}
