using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace JallaNex.Decompiler.Service.Json
{
    public sealed class JsonRoundTripDecompilerService : IDecompilerService
    {
        /// <summary>
        /// The wrapped implementation that does the real work; it only ever receives copies.
        /// </summary>
        private readonly IDecompilerService _inner;
        /// <summary>
        /// One options instance serves both directions, so the property names written are exactly
        /// the ones read back.
        /// </summary>
        private readonly JsonSerializerOptions _json;

        public JsonRoundTripDecompilerService(IDecompilerService inner)
        {
            _inner = inner ?? throw new System.ArgumentNullException(nameof(inner));
            // Names are case-sensitive and only properties are handled: public fields are not
            // serialized, so a DTO value held in a field comes back at its default after a trip.
            _json = new JsonSerializerOptions
            {
                WriteIndented = false,
                PropertyNameCaseInsensitive = false,
                IncludeFields = false,
            };
        }

        /// <summary>
        /// There is no request here, so only the returned info is copied; ConfigureAwait(false)
        /// means the response copy need not run on the caller's synchronization context.
        /// </summary>
        public async Task<ServiceInfo> GetInfoAsync(CancellationToken cancellationToken = default)
            => Trip(await _inner.GetInfoAsync(cancellationToken).ConfigureAwait(false));

        /// <summary>
        /// Every member below follows the same pattern. The request copy is made inside the async
        /// method, so a serialization failure surfaces as a faulted task rather than a synchronous
        /// throw. The token is passed through unchanged, and exceptions from the wrapped call
        /// propagate as they are.
        /// </summary>
        public async Task<OpenDocumentResponse> OpenDocumentAsync(OpenDocumentRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.OpenDocumentAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<GetChildrenResponse> GetChildrenAsync(GetChildrenRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.GetChildrenAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<DecompileResponse> DecompileAsync(DecompileRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.DecompileAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<ExportProjectResponse> ExportProjectAsync(ExportProjectRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.ExportProjectAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<SymbolInfoResponse> GetSymbolAsync(SymbolInfoRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.GetSymbolAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<RenameSymbolResponse> RenameSymbolAsync(RenameSymbolRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.RenameSymbolAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<GetReferencesResponse> GetReferencesAsync(GetReferencesRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.GetReferencesAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<ListSymbolsResponse> ListSymbolsAsync(ListSymbolsRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.ListSymbolsAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<SearchResponse> SearchAsync(SearchRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.SearchAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<ResolveAddressResponse> ResolveAddressAsync(ResolveAddressRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.ResolveAddressAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<BrowseLibrariesResponse> BrowseLibrariesAsync(BrowseLibrariesRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.BrowseLibrariesAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<BrowseApiResponse> BrowseApiAsync(BrowseApiRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.BrowseApiAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<GetControlFlowResponse> GetControlFlowAsync(GetControlFlowRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.GetControlFlowAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<GetCallGraphResponse> GetCallGraphAsync(GetCallGraphRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.GetCallGraphAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<GetDesignerLayoutResponse> GetDesignerLayoutAsync(GetDesignerLayoutRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.GetDesignerLayoutAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<ReadBytesResponse> ReadBytesAsync(ReadBytesRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.ReadBytesAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<GetFormatMapResponse> GetFormatMapAsync(GetFormatMapRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.GetFormatMapAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<GetDesignerPropertiesResponse> GetDesignerPropertiesAsync(GetDesignerPropertiesRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.GetDesignerPropertiesAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<PatchBinaryResponse> PatchBinaryAsync(PatchBinaryRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.PatchBinaryAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<GetResourcesResponse> GetResourcesAsync(GetResourcesRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.GetResourcesAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<ExtractResourceResponse> ExtractResourceAsync(ExtractResourceRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.ExtractResourceAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<ExtractAllResourcesResponse> ExtractAllResourcesAsync(ExtractAllResourcesRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.ExtractAllResourcesAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<FindLibrariesResponse> FindLibrariesAsync(FindLibrariesRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.FindLibrariesAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<FindVbProgramsResponse> FindVbProgramsAsync(FindVbProgramsRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.FindVbProgramsAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        public async Task<CloseDocumentResponse> CloseDocumentAsync(CloseDocumentRequest request, CancellationToken cancellationToken = default)
            => Trip(await _inner.CloseDocumentAsync(Trip(request), cancellationToken).ConfigureAwait(false));

        // A DTO is a contract; round-tripping through JSON proves and enforces the shape.
        private T Trip<T>(T value) where T : class
        {
            // A null request or response passes through as null without touching the serializer,
            // and the wrapped service still receives it.
            if (value is null)
            {
                return null!;
            }

            // Serialization uses the static type T, not the runtime type, so properties declared
            // only on a derived class are dropped from the copy.
            string json = JsonSerializer.Serialize(value, _json);
            // Deserialization builds a new T, including new nested objects and arrays, so nothing
            // in the result is shared with the input. A property the serializer cannot set keeps
            // whatever value constructing T gives it.
            return JsonSerializer.Deserialize<T>(json, _json)!;
        }
    }
}
