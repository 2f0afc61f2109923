using System;
using System.Threading;
using System.Threading.Tasks;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace JallaNex.Decompiler.Service.AspNetCore
{
    /// <summary>
    /// Décorateur de <see cref="IDecompilerService"/> appliquant la licence
    /// (<see cref="IAccessGate"/>). Chaque opération consulte le verdict avant
    /// d'exécuter le cœur et refuse proprement sinon. Sur la décompilation, la
    /// restriction d'aperçu est appliquée à la requête. Cette couche ne fait que décider.
    /// </summary>
    public sealed class GatedDecompilerService : IDecompilerService, IDocumentIdentity, IDisposable
    {
        /// <summary>
        /// Wrapped service that does the real work; it is reached only after an allowed verdict.
        /// </summary>
        private readonly IDecompilerService _inner;
        private readonly IAccessGate _gate;
        /// <summary>
        /// The token and device providers are invoked on every verdict rather than read once, so a
        /// value that changes between calls is used on the next check.
        /// </summary>
        private readonly Func<string> _token;
        private readonly Func<string> _device;
        /// <summary>
        /// One random id per instance, formatted as 32 hex digits without hyphens ("N"), and sent
        /// with every access check made by this instance.
        /// </summary>
        private readonly string _session;
        /// <summary>
        /// These two flags decide what Dispose releases.
        /// </summary>
        private readonly bool _ownsInner;
        private readonly bool _ownsGate;

        /// <param name="token">Fournit le jeton d'accès courant (<c>Authorization</c>),
        /// lu à chaque appel.</param>
        public GatedDecompilerService(IDecompilerService inner, IAccessGate gate,
                                      Func<string>? token, bool ownsInner = true, bool? ownsGate = null,
                                      Func<string>? device = null)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
            // Null providers are replaced by ones returning null, so VerdictAsync can call them
            // without checks; a null token then produces no Authorization header.
            _token = token ?? (() => null);
            _device = device ?? (() => null);
            _ownsInner = ownsInner;
            // Gate ownership follows inner ownership unless it is given. For example, ownsInner
            // false with ownsGate null means Dispose releases neither.
            _ownsGate = ownsGate ?? ownsInner;
            _session = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The same id that VerdictAsync places in every AccessContext, exposed to callers.
        /// </summary>
        public string SessionId => _session;
        /// <summary>
        /// The key is delegated to the wrapped service when it implements IDocumentIdentity;
        /// otherwise the empty string is returned.
        /// </summary>
        public string DocumentKey(string documentId)
            => _inner is IDocumentIdentity id ? id.DocumentKey(documentId) : "";

        private async Task<AccessVerdict> VerdictAsync(string operation, CancellationToken ct,
            string view = "", string nodeId = "")
        {
            // Both providers are read once per verdict, before the context is built, so the header
            // lookup below answers from these captured values.
            string? tok = _token();
            string? dev = _device();
            var ctx = new AccessContext(operation, _session,
                name => string.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase) ? (string.IsNullOrEmpty(tok) ? null : "Bearer " + tok)
                      : string.Equals(name, "X-Decompiler-Device", StringComparison.OrdinalIgnoreCase) ? (string.IsNullOrEmpty(dev) ? null : dev)
                      : null,
                view: view, nodeId: nodeId, authenticated: true);
            // The caller's cancellation token reaches the gate, so a cancelled request can end
            // during the check itself.
            return await _gate.CheckAsync(ctx, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the gate's reason when it is non-empty, otherwise a default sentence, then appends
        /// the status code in parentheses. For example, reason "expired" with status 403 gives
        /// "expired (403)".
        /// </summary>
        private static string Motif(AccessVerdict v)
            => (v.Reason.Length > 0 ? v.Reason : "Cette opération n'est pas couverte par votre licence.") + " (" + v.StatusCode + ")";

        /// <summary>Garde commune : refuse si non autorisé, sinon exécute le cœur.</summary>
        private async Task<TResp> GardeAsync<TResp>(string operation, CancellationToken ct,
            Func<CancellationToken, Task<TResp>> appel, Func<string, string, TResp> refus)
        {
            // The verdict comes before the inner call, and a refusal returns early, so the wrapped
            // service is never invoked for a denied operation.
            AccessVerdict v = await VerdictAsync(operation, ct).ConfigureAwait(false);
            // Refusal is reported through the response object built by refus rather than by
            // throwing, so callers always get a value of the expected type.
            if (!v.Allowed) return refus("licence_required", Motif(v));
            // The token given to the guard is the one forwarded to the wrapped service.
            return await appel(ct).ConfigureAwait(false);
        }

        // ----------------------------------------------------- IDecompilerService

        public async Task<ServiceInfo> GetInfoAsync(CancellationToken cancellationToken = default)
        {
            // /info n'a rien à projeter : on exige juste une licence valide.
            AccessVerdict v = await VerdictAsync("info", cancellationToken).ConfigureAwait(false);
            // A refused info request returns a freshly constructed ServiceInfo rather than an
            // error code, unlike the other operations.
            return v.Allowed ? await _inner.GetInfoAsync(cancellationToken).ConfigureAwait(false)
                              : new ServiceInfo();
        }

        /// <summary>
        /// This and each wrapper below differ only in the operation name given to the gate and the
        /// response type built on refusal. The name is the operation string the gate receives, so
        /// changing it changes what the gate is asked about.
        /// </summary>
        public Task<OpenDocumentResponse> OpenDocumentAsync(OpenDocumentRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("open", cancellationToken, ct => _inner.OpenDocumentAsync(request, ct),
                (e, m) => new OpenDocumentResponse { Error = e, Message = m });

        public Task<GetChildrenResponse> GetChildrenAsync(GetChildrenRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("children", cancellationToken, ct => _inner.GetChildrenAsync(request, ct),
                (e, m) => new GetChildrenResponse { Error = e, Message = m });

        public Task<CloseDocumentResponse> CloseDocumentAsync(CloseDocumentRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("close", cancellationToken, ct => _inner.CloseDocumentAsync(request, ct),
                (e, m) => new CloseDocumentResponse { Error = e, Message = m });

        /// <summary>
        /// Décompilation : le verdict est demandé pour la vue et le nœud visés ; en cas
        /// de restriction « preview », la requête passe en <c>Preview</c>.
        /// Sans restriction, l'opération passe telle quelle.
        /// </summary>
        public async Task<DecompileResponse> DecompileAsync(DecompileRequest request, CancellationToken cancellationToken = default)
        {
            // A null request is answered with "invalid_request" before any verdict is requested,
            // so the gate is not consulted.
            if (request is null) return new DecompileResponse { Error = "invalid_request", Message = "Requête nulle." };
            AccessVerdict v = await VerdictAsync("decompile", cancellationToken,
                view: request.View ?? "", nodeId: request.NodeId ?? "").ConfigureAwait(false);
            // On refusal the reply has the same shape as GardeAsync produces: "licence_required"
            // plus the text from Motif.
            if (!v.Allowed)
                return new DecompileResponse { Error = "licence_required", Message = Motif(v) };

            // Preview is set on every allowed call and overwrites any value the caller supplied.
            // It is true only when the restriction is exactly "preview" (ordinal, case-sensitive)
            // and false otherwise. The caller's request object itself is modified.
            request.Preview = string.Equals(v.Restriction, "preview", StringComparison.Ordinal);
            // The wrapped service receives the same, now modified, request instance.
            return await _inner.DecompileAsync(request, cancellationToken).ConfigureAwait(false);
        }

        public Task<ExportProjectResponse> ExportProjectAsync(ExportProjectRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("export-project", cancellationToken, ct => _inner.ExportProjectAsync(request, ct),
                (e, m) => new ExportProjectResponse { Error = e, Message = m });

        public Task<SymbolInfoResponse> GetSymbolAsync(SymbolInfoRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("symbol", cancellationToken, ct => _inner.GetSymbolAsync(request, ct),
                (e, m) => new SymbolInfoResponse { Error = e, Message = m });

        public Task<RenameSymbolResponse> RenameSymbolAsync(RenameSymbolRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("rename-symbol", cancellationToken, ct => _inner.RenameSymbolAsync(request, ct),
                (e, m) => new RenameSymbolResponse { Error = e, Message = m });

        public Task<GetReferencesResponse> GetReferencesAsync(GetReferencesRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("references", cancellationToken, ct => _inner.GetReferencesAsync(request, ct),
                (e, m) => new GetReferencesResponse { Error = e, Message = m });

        public Task<ListSymbolsResponse> ListSymbolsAsync(ListSymbolsRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("list-symbols", cancellationToken, ct => _inner.ListSymbolsAsync(request, ct),
                (e, m) => new ListSymbolsResponse { Error = e, Message = m });

        public Task<GetControlFlowResponse> GetControlFlowAsync(GetControlFlowRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("control-flow", cancellationToken, ct => _inner.GetControlFlowAsync(request, ct),
                (e, m) => new GetControlFlowResponse { Error = e, Message = m });

        public Task<GetCallGraphResponse> GetCallGraphAsync(GetCallGraphRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("call-graph", cancellationToken, ct => _inner.GetCallGraphAsync(request, ct),
                (e, m) => new GetCallGraphResponse { Error = e, Message = m });

        public Task<SearchResponse> SearchAsync(SearchRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("search", cancellationToken, ct => _inner.SearchAsync(request, ct),
                (e, m) => new SearchResponse { Error = e, Message = m });

        public Task<ResolveAddressResponse> ResolveAddressAsync(ResolveAddressRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("resolve-address", cancellationToken, ct => _inner.ResolveAddressAsync(request, ct),
                (e, m) => new ResolveAddressResponse { Error = e, Message = m });

        public Task<BrowseLibrariesResponse> BrowseLibrariesAsync(BrowseLibrariesRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("browse-libraries", cancellationToken, ct => _inner.BrowseLibrariesAsync(request, ct),
                (e, m) => new BrowseLibrariesResponse { Error = e, Message = m });

        public Task<BrowseApiResponse> BrowseApiAsync(BrowseApiRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("browse-api", cancellationToken, ct => _inner.BrowseApiAsync(request, ct),
                (e, m) => new BrowseApiResponse { Error = e, Message = m });

        public Task<GetDesignerLayoutResponse> GetDesignerLayoutAsync(GetDesignerLayoutRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("designer-layout", cancellationToken, ct => _inner.GetDesignerLayoutAsync(request, ct),
                (e, m) => new GetDesignerLayoutResponse { Error = e, Message = m });

        /// <summary>
        /// Raw byte reads pass through the same guard; the gate sees only the operation name, with
        /// empty view and node.
        /// </summary>
        public Task<ReadBytesResponse> ReadBytesAsync(ReadBytesRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("read-bytes", cancellationToken, ct => _inner.ReadBytesAsync(request, ct),
                (e, m) => new ReadBytesResponse { Error = e, Message = m });

        public Task<GetFormatMapResponse> GetFormatMapAsync(GetFormatMapRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("format-map", cancellationToken, ct => _inner.GetFormatMapAsync(request, ct),
                (e, m) => new GetFormatMapResponse { Error = e, Message = m });

        public Task<GetDesignerPropertiesResponse> GetDesignerPropertiesAsync(GetDesignerPropertiesRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("designer-properties", cancellationToken, ct => _inner.GetDesignerPropertiesAsync(request, ct),
                (e, m) => new GetDesignerPropertiesResponse { Error = e, Message = m });

        /// <summary>
        /// Binary patching has no extra check here: an allowed verdict for "patch-binary" is all
        /// that stands before the wrapped call.
        /// </summary>
        public Task<PatchBinaryResponse> PatchBinaryAsync(PatchBinaryRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("patch-binary", cancellationToken, ct => _inner.PatchBinaryAsync(request, ct),
                (e, m) => new PatchBinaryResponse { Error = e, Message = m });

        public Task<GetResourcesResponse> GetResourcesAsync(GetResourcesRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("resources", cancellationToken, ct => _inner.GetResourcesAsync(request, ct),
                (e, m) => new GetResourcesResponse { Error = e, Message = m });

        public Task<ExtractResourceResponse> ExtractResourceAsync(ExtractResourceRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("extract-resource", cancellationToken, ct => _inner.ExtractResourceAsync(request, ct),
                (e, m) => new ExtractResourceResponse { Error = e, Message = m });

        /// <summary>
        /// The bulk extraction is checked under its own name, "extract-all-resources", separate
        /// from "extract-resource", so the gate can treat the two differently.
        /// </summary>
        public Task<ExtractAllResourcesResponse> ExtractAllResourcesAsync(ExtractAllResourcesRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("extract-all-resources", cancellationToken, ct => _inner.ExtractAllResourcesAsync(request, ct),
                (e, m) => new ExtractAllResourcesResponse { Error = e, Message = m });

        public Task<FindLibrariesResponse> FindLibrariesAsync(FindLibrariesRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("find-libraries", cancellationToken, ct => _inner.FindLibrariesAsync(request, ct),
                (e, m) => new FindLibrariesResponse { Error = e, Message = m });

        /// <summary>
        /// The last wrapper follows the same pattern, and the refusal message again comes from
        /// Motif.
        /// </summary>
        public Task<FindVbProgramsResponse> FindVbProgramsAsync(FindVbProgramsRequest request, CancellationToken cancellationToken = default)
            => GardeAsync("find-vb-programs", cancellationToken, ct => _inner.FindVbProgramsAsync(request, ct),
                (e, m) => new FindVbProgramsResponse { Error = e, Message = m });

        /// <summary>
        /// Each dependency is disposed only if it is owned and implements IDisposable, the wrapped
        /// service before the gate. Repeated calls forward Dispose again each time.
        /// </summary>
        public void Dispose()
        {
            if (_ownsInner) (_inner as IDisposable)?.Dispose();
            if (_ownsGate) (_gate as IDisposable)?.Dispose();
        }
    }
}
