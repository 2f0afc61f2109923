/*
 * Every operation follows the same shape: a request object goes in, and a task of the matching
 * response comes out, with a cancellation token that defaults to none. Each method has a constant
 * of the same name in RemoteOperations. Under the licence gate, that constant's value decides
 * whether the call is anonymous, exempt, served as a preview or tied to a feature.
 */
using System.Threading;
using System.Threading.Tasks;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>
    /// Contrat du service de décompilation VB6, indépendant du transport.
    /// </summary>
    public interface IDecompilerService
    {
        /// <summary>
        /// This is the only method without a request object; "info" is anonymous in the standard
        /// tier.
        /// </summary>
        Task<ServiceInfo> GetInfoAsync(CancellationToken cancellationToken = default);

        Task<OpenDocumentResponse> OpenDocumentAsync(OpenDocumentRequest request, CancellationToken cancellationToken = default);

        Task<GetChildrenResponse> GetChildrenAsync(GetChildrenRequest request, CancellationToken cancellationToken = default);

        Task<DecompileResponse> DecompileAsync(DecompileRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// "export-project" requires the "export" feature. A valid token without that feature gets
        /// 403 unless a preview applies.
        /// </summary>
        Task<ExportProjectResponse> ExportProjectAsync(ExportProjectRequest request, CancellationToken cancellationToken = default);

        Task<SymbolInfoResponse> GetSymbolAsync(SymbolInfoRequest request, CancellationToken cancellationToken = default);

        Task<RenameSymbolResponse> RenameSymbolAsync(RenameSymbolRequest request, CancellationToken cancellationToken = default);

        Task<GetReferencesResponse> GetReferencesAsync(GetReferencesRequest request, CancellationToken cancellationToken = default);

        Task<ListSymbolsResponse> ListSymbolsAsync(ListSymbolsRequest request, CancellationToken cancellationToken = default);

        Task<SearchResponse> SearchAsync(SearchRequest request, CancellationToken cancellationToken = default);

        Task<ResolveAddressResponse> ResolveAddressAsync(ResolveAddressRequest request, CancellationToken cancellationToken = default);

        Task<BrowseLibrariesResponse> BrowseLibrariesAsync(BrowseLibrariesRequest request, CancellationToken cancellationToken = default);

        Task<BrowseApiResponse> BrowseApiAsync(BrowseApiRequest request, CancellationToken cancellationToken = default);

        Task<GetControlFlowResponse> GetControlFlowAsync(GetControlFlowRequest request, CancellationToken cancellationToken = default);

        Task<GetCallGraphResponse> GetCallGraphAsync(GetCallGraphRequest request, CancellationToken cancellationToken = default);

        Task<GetDesignerLayoutResponse> GetDesignerLayoutAsync(GetDesignerLayoutRequest request, CancellationToken cancellationToken = default);

        Task<ReadBytesResponse> ReadBytesAsync(ReadBytesRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// "format-map" is not anonymous, and the standard catalogue also makes it require
        /// "structures".
        /// </summary>
        Task<GetFormatMapResponse> GetFormatMapAsync(GetFormatMapRequest request, CancellationToken cancellationToken = default);

        Task<GetDesignerPropertiesResponse> GetDesignerPropertiesAsync(GetDesignerPropertiesRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// "patch-binary" is anonymous in the standard tier. Once the "patch" feature is required,
        /// however, the token is still checked, because a required feature overrides the anonymous
        /// list.
        /// </summary>
        Task<PatchBinaryResponse> PatchBinaryAsync(PatchBinaryRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// This call and both extract calls below map to the "resources" feature in the standard
        /// catalogue.
        /// </summary>
        Task<GetResourcesResponse> GetResourcesAsync(GetResourcesRequest request, CancellationToken cancellationToken = default);

        Task<ExtractResourceResponse> ExtractResourceAsync(ExtractResourceRequest request, CancellationToken cancellationToken = default);

        Task<ExtractAllResourcesResponse> ExtractAllResourcesAsync(ExtractAllResourcesRequest request, CancellationToken cancellationToken = default);

        Task<FindLibrariesResponse> FindLibrariesAsync(FindLibrariesRequest request, CancellationToken cancellationToken = default);

        Task<FindVbProgramsResponse> FindVbProgramsAsync(FindVbProgramsRequest request, CancellationToken cancellationToken = default);

        Task<CloseDocumentResponse> CloseDocumentAsync(CloseDocumentRequest request, CancellationToken cancellationToken = default);
    }
}
