using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core;

/// <summary>
/// A form as drawn from its stored layout: GetDesignerLayoutAsync feeds DesignerCanvas.
/// The layout carries no file offsets, so the designer stages no byte edits: PendingCount stays 0
/// and the committed and pending handlers are kept for the host but not raised.
/// </summary>
public partial class DesignerView : UserControl
{
    private IDecompilerService? _svc;
    private EventHandler? _committed;
    private EventHandler? _pendingChanged;
    private bool _editable;
    private int _loadGen;

    public DesignerView()
    {
        InitializeComponent();
    }

    public void AttachServices(IDecompilerService svc)
    {
        _svc = svc;
    }

    public void AddCommittedHandler(EventHandler handler) => _committed += handler;
    public void AddPendingChangedHandler(EventHandler handler) => _pendingChanged += handler;

    /// <summary>Whether edits may be staged (the document allows binary patches).</summary>
    public void SetEnabled(bool editable) => _editable = editable;

    public bool IsEditable => _editable;
    public int PendingCount => 0;

    public async Task<GetDesignerLayoutResponse?> LoadAsync(string documentId, string nodeId, int codePage)
    {
        if (_svc == null) return null;
        // Only the latest load may fill the canvas.
        int gen = ++_loadGen;
        var response = await _svc.GetDesignerLayoutAsync(new GetDesignerLayoutRequest { DocumentId = documentId, NodeId = nodeId, CodePage = codePage });
        if (gen != _loadGen) return response;
        Canvas.Layout = response.Error == "" ? response.Layout : null;
        Note.Text = response.Message;
        return response;
    }

    public void Reset()
    {
        _loadGen++;
        Canvas.Layout = null;
        Note.Text = "";
    }

    /// <summary>Lays the form out again so the band's texts follow the current language.</summary>
    public void RefreshView()
    {
        Canvas.Layout = Canvas.Layout;
    }

    /// <summary>Plus and minus zoom the form, 0 restores its size.</summary>
    public bool HandleKey(Key key)
    {
        double? zoom = ZoomKeys.Apply(key, Canvas.Zoom);
        if (zoom != null)
            Canvas.Zoom = zoom.Value;
        return zoom != null;
    }
}
