using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace JallaNex.Decompiler.Service.Remote
{
    /// <summary>
    /// Client HTTP du service de décompilation.
    ///
    /// Chaque opération est un POST JSON sous le préfixe (par défaut <c>/api/decompiler</c>) :
    ///   info, open, children, decompile, export-project, symbol, rename-symbol, references,
    ///   list-symbols, search, resolve-address, browse-libraries, browse-api, control-flow,
    ///   call-graph, designer-layout, read-bytes, format-map, designer-properties, patch-binary,
    ///   resources, extract-resource, extract-all-resources, find-libraries, find-vb-programs, close.
    ///
    /// Le document est soit désigné par son <c>path</c>, soit fourni dans <c>content</c> ;
    /// si le service ne partage pas le filesystem du client, le fichier est lu ici et envoyé.
    ///
    /// Échecs : HTTP ≥ 400 (<c>"licence_required"</c> pour 401/402/403), réponse illisible,
    /// annulation ou erreur réseau → transformés en réponse d'erreur via les délégués <c>fail</c>.
    /// </summary>
    public sealed class HttpDecompilerService : IDecompilerService, IDisposable
    {
        /// <summary>
        /// Used by every call; disposed only when _ownsClient is set, so a client injected by the
        /// caller outlives this instance.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// True only through the base-address constructor, which creates its own client.
        /// </summary>
        private readonly bool _ownsClient;
        private readonly string _prefix;

        /// <summary>
        /// Identifiant de la session logique, unique par instance (un Guid), envoyé dans
        /// l'en-tête <c>X-Decompiler-Session</c> de chaque requête.
        /// </summary>
        private readonly string _session;

        /// <summary>
        /// Client créé pour l'adresse de base donnée ; sans délai fourni, le délai est de 10 minutes.
        /// </summary>
        public HttpDecompilerService(string baseAddress, string prefix = "/api/decompiler", TimeSpan timeout = default(TimeSpan))
            : this(CreateClient(baseAddress, timeout), prefix, ownsClient: true)
        {
        }

        /// <summary>Client HttpClient fourni par l'appelant ; libéré seulement si <paramref name="ownsClient"/>.</summary>
        public HttpDecompilerService(HttpClient http, string prefix = "/api/decompiler", bool ownsClient = false)
        {
            // A null client is rejected at construction rather than on the first request.
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _ownsClient = ownsClient;
            // A blank prefix falls back to the default. For example, "/svc//" becomes "/svc", and
            // Route("open") then yields "svc/open".
            _prefix = string.IsNullOrWhiteSpace(prefix) ? "/api/decompiler" : prefix.TrimEnd('/');
            // The "N" format gives 32 hex digits without hyphens. A new value per instance means
            // two instances against the same service are two separate sessions.
            _session = Guid.NewGuid().ToString("N");
        }

        /// <summary>Identifiant de la session logique de ce client (utile au diagnostic).</summary>
        public string SessionId { get { return _session; } }

        /// <summary>
        /// Identité du poste, envoyée dans l'en-tête <c>X-Decompiler-Device</c> lorsqu'elle n'est pas vide.
        /// </summary>
        public string Device { get; set; } = "";

        /// <summary>
        /// Builds the client owned by the base-address constructor.
        /// </summary>
        private static HttpClient CreateClient(string baseAddress, TimeSpan timeout)
        {
            // Whitespace-only addresses are rejected too, with the same exception type as null.
            if (string.IsNullOrWhiteSpace(baseAddress)) throw new ArgumentNullException(nameof(baseAddress));

            // The handler is dedicated to this client and is released with it (disposeHandler
            // below).
            var handler = new HttpClientHandler();
            // Décompression automatique des réponses gzip/deflate quand la plate-forme le permet.
            try { handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate; }
            catch (PlatformNotSupportedException) { /* plate-forme sans décompression automatique */ }

            // With disposeHandler set, disposing the client in Dispose also releases the handler
            // and its connections.
            var client = new HttpClient(handler, disposeHandler: true);
            client.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
            // default(TimeSpan) is zero, so an explicit TimeSpan.Zero also yields 10 minutes. When
            // the timeout expires, the caller's token is not cancelled, so Post reports
            // transport_failed rather than canceled.
            client.Timeout = timeout == default(TimeSpan) ? TimeSpan.FromMinutes(10) : timeout;
            return client;
        }

        /// <summary>
        /// Returns a bare ServiceInfo on any failure, dropping the code and message. Callers see an
        /// unreachable service as one announcing nothing, which SharesFilesystemAsync relies on.
        /// </summary>
        public async Task<ServiceInfo> GetInfoAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The request body is an empty object; this operation carries no parameters.
            return await Post<object, ServiceInfo>(
                "info", new object(), cancellationToken,
                (code, msg) => new ServiceInfo()).ConfigureAwait(false);
        }

        /// <summary>
        /// The only operation that validates and may rewrite its request before sending it.
        /// </summary>
        public async Task<OpenDocumentResponse> OpenDocumentAsync(OpenDocumentRequest request,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Rejected locally with no network call, unlike the other operations, which pass a
            // null request to Post.
            if (request == null)
                return new OpenDocumentResponse { Error = "invalid_request", Message = "Requête nulle." };

            // A blank path counts as absent. Content counts as present whenever non-null, even if
            // it is an empty array.
            bool designeParChemin = !string.IsNullOrWhiteSpace(request.Path);
            bool designeParContenu = request.Content != null;
            // Both forms at once are refused because the service would otherwise have to choose
            // one.
            if (designeParChemin && designeParContenu)
                return new OpenDocumentResponse
                {
                    Error = "invalid_request",
                    Message = "Un document se désigne par son CHEMIN ou par son CONTENU, jamais par les deux."
                };
            // Neither form given; the message mentions only the path, the usual way to open.
            if (!designeParChemin && !designeParContenu)
                return new OpenDocumentResponse { Error = "invalid_request", Message = "Aucun chemin fourni." };

            // Sent unchanged when content was given or when the service shares this filesystem.
            OpenDocumentRequest wire = request;
            // The filesystem check runs only for path requests. Until capabilities are cached,
            // each such open first costs an extra info request.
            if (designeParChemin && !await SharesFilesystemAsync(cancellationToken).ConfigureAwait(false))
            {
                // Le service ne partage pas ce filesystem (cas d'un service DISTANT) : on lit le
                // fichier CHEZ LE CLIENT et on envoie les octets.
                byte[] contenu;
                // Local I/O errors are caught here so they surface as open_failed rather than
                // reaching Post's transport_failed.
                try
                {
                    // A missing file gets its own not_found code before any read is attempted.
                    if (!File.Exists(request.Path))
                        return new OpenDocumentResponse
                        {
                            Error = "not_found",
                            Message = "Fichier introuvable : " + request.Path
                        };
                    // The whole file is loaded into memory and sent in a single request body. The
                    // rewritten request carries only Content and FileName; no other fields of the
                    // caller's request are copied.
                    contenu = File.ReadAllBytes(request.Path);
                }
                catch (Exception ex)
                {
                    // Covers access-denied, I/O and path-format errors raised by the read.
                    return new OpenDocumentResponse
                    {
                        Error = "open_failed",
                        Message = "Fichier illisible sur ce poste : " + ex.Message
                    };
                }
                // Seul le nom du fichier accompagne le contenu ; le chemin local n'est pas transmis.
                wire = new OpenDocumentRequest { Content = contenu, FileName = SafeName(request.Path) };
            }

            // Content requests go out here gzipped when the payload exceeds TransportJson's
            // threshold, like any other operation.
            return await Post<OpenDocumentRequest, OpenDocumentResponse>(
                "open", wire, cancellationToken,
                (code, msg) => new OpenDocumentResponse { Error = code, Message = msg }).ConfigureAwait(false);
        }

        /// <summary>
        /// Reduces a local path to its file name so the directory part stays on this machine.
        /// </summary>
        private static string SafeName(string path)
        {
            // If GetFileName throws, for example on invalid path characters, the full path is sent
            // as the name.
            try { return System.IO.Path.GetFileName(path); } catch { return path; }
        }

        /// <summary>
        /// <see langword="true"/> si le service annonce la capacité <c>"local-filesystem"</c>
        /// (mêmes chemins que le client). La réponse n'est mémorisée que si le service a
        /// annoncé des capacités ; sinon le service est traité comme distant.
        /// </summary>
        private bool? _sharesFilesystem;
        /// <summary>
        /// Answers from the cache when possible; otherwise asks the service through GetInfoAsync.
        /// </summary>
        private async Task<bool> SharesFilesystemAsync(CancellationToken ct)
        {
            // Once set, the answer holds for the lifetime of the instance, even if the service is
            // later replaced behind the same address.
            if (_sharesFilesystem != null) return _sharesFilesystem.Value;
            // Failures of info arrive as an empty ServiceInfo rather than an exception, so they
            // take the uncached false branch below.
            var info = await GetInfoAsync(ct).ConfigureAwait(false);
            if (info == null || info.Capabilities == null || info.Capabilities.Length == 0)
            {
                // Aucune capacité annoncée (service ancien ou injoignable) : non mémorisé,
                // la question sera reposée à la prochaine ouverture.
                return false;
            }
            // Array.IndexOf uses default string equality, which is ordinal and case-sensitive, so
            // only the exact "local-filesystem" entry counts.
            _sharesFilesystem = Array.IndexOf(info.Capabilities, "local-filesystem") >= 0;
            return _sharesFilesystem.Value;
        }

        /// <summary>
        /// Thin wrapper like all those below: the request is forwarded as is, the string is the
        /// route segment, and failures are copied into Error and Message.
        /// </summary>
        public Task<GetChildrenResponse> GetChildrenAsync(GetChildrenRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<GetChildrenRequest, GetChildrenResponse>("children", request, cancellationToken,
                (c, m) => new GetChildrenResponse { Error = c, Message = m });
        }

        public Task<DecompileResponse> DecompileAsync(DecompileRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<DecompileRequest, DecompileResponse>("decompile", request, cancellationToken,
                (c, m) => new DecompileResponse { Error = c, Message = m });
        }

        /// <summary>
        /// These wrappers return Post's task directly without awaiting. Only GetInfoAsync and
        /// OpenDocumentAsync await.
        /// </summary>
        public Task<ExportProjectResponse> ExportProjectAsync(ExportProjectRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<ExportProjectRequest, ExportProjectResponse>("export-project", request, cancellationToken,
                (c, m) => new ExportProjectResponse { Error = c, Message = m });
        }

        public Task<SymbolInfoResponse> GetSymbolAsync(SymbolInfoRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<SymbolInfoRequest, SymbolInfoResponse>("symbol", request, cancellationToken,
                (c, m) => new SymbolInfoResponse { Error = c, Message = m });
        }

        public Task<RenameSymbolResponse> RenameSymbolAsync(RenameSymbolRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<RenameSymbolRequest, RenameSymbolResponse>("rename-symbol", request, cancellationToken,
                (c, m) => new RenameSymbolResponse { Error = c, Message = m });
        }

        public Task<GetReferencesResponse> GetReferencesAsync(GetReferencesRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<GetReferencesRequest, GetReferencesResponse>("references", request, cancellationToken,
                (c, m) => new GetReferencesResponse { Error = c, Message = m });
        }

        public Task<ListSymbolsResponse> ListSymbolsAsync(ListSymbolsRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<ListSymbolsRequest, ListSymbolsResponse>("list-symbols", request, cancellationToken,
                (c, m) => new ListSymbolsResponse { Error = c, Message = m });
        }

        public Task<SearchResponse> SearchAsync(SearchRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<SearchRequest, SearchResponse>("search", request, cancellationToken,
                (c, m) => new SearchResponse { Error = c, Message = m });
        }

        public Task<ResolveAddressResponse> ResolveAddressAsync(ResolveAddressRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<ResolveAddressRequest, ResolveAddressResponse>("resolve-address", request, cancellationToken,
                (c, m) => new ResolveAddressResponse { Error = c, Message = m });
        }

        public Task<BrowseLibrariesResponse> BrowseLibrariesAsync(BrowseLibrariesRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<BrowseLibrariesRequest, BrowseLibrariesResponse>("browse-libraries", request, cancellationToken,
                (c, m) => new BrowseLibrariesResponse { Error = c, Message = m });
        }

        public Task<BrowseApiResponse> BrowseApiAsync(BrowseApiRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<BrowseApiRequest, BrowseApiResponse>("browse-api", request, cancellationToken,
                (c, m) => new BrowseApiResponse { Error = c, Message = m });
        }

        public Task<GetControlFlowResponse> GetControlFlowAsync(GetControlFlowRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<GetControlFlowRequest, GetControlFlowResponse>("control-flow", request, cancellationToken,
                (c, m) => new GetControlFlowResponse { Error = c, Message = m });
        }

        public Task<GetCallGraphResponse> GetCallGraphAsync(GetCallGraphRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<GetCallGraphRequest, GetCallGraphResponse>("call-graph", request, cancellationToken,
                (c, m) => new GetCallGraphResponse { Error = c, Message = m });
        }

        public Task<GetDesignerLayoutResponse> GetDesignerLayoutAsync(GetDesignerLayoutRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<GetDesignerLayoutRequest, GetDesignerLayoutResponse>("designer-layout", request, cancellationToken,
                (c, m) => new GetDesignerLayoutResponse { Error = c, Message = m });
        }

        /// <summary>
        /// Like every wrapper, no local validation: a null or malformed request is judged by the
        /// service or by serialization in Post.
        /// </summary>
        public Task<ReadBytesResponse> ReadBytesAsync(ReadBytesRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<ReadBytesRequest, ReadBytesResponse>("read-bytes", request, cancellationToken,
                (c, m) => new ReadBytesResponse { Error = c, Message = m });
        }

        public Task<GetFormatMapResponse> GetFormatMapAsync(GetFormatMapRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<GetFormatMapRequest, GetFormatMapResponse>("format-map", request, cancellationToken,
                (c, m) => new GetFormatMapResponse { Error = c, Message = m });
        }

        public Task<GetDesignerPropertiesResponse> GetDesignerPropertiesAsync(GetDesignerPropertiesRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<GetDesignerPropertiesRequest, GetDesignerPropertiesResponse>("designer-properties", request, cancellationToken,
                (c, m) => new GetDesignerPropertiesResponse { Error = c, Message = m });
        }

        /// <summary>
        /// The patch travels as an ordinary JSON request; there is no local check before sending.
        /// </summary>
        public Task<PatchBinaryResponse> PatchBinaryAsync(PatchBinaryRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<PatchBinaryRequest, PatchBinaryResponse>("patch-binary", request, cancellationToken,
                (c, m) => new PatchBinaryResponse { Error = c, Message = m });
        }

        public Task<GetResourcesResponse> GetResourcesAsync(GetResourcesRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<GetResourcesRequest, GetResourcesResponse>("resources", request, cancellationToken,
                (c, m) => new GetResourcesResponse { Error = c, Message = m });
        }

        public Task<ExtractResourceResponse> ExtractResourceAsync(ExtractResourceRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<ExtractResourceRequest, ExtractResourceResponse>("extract-resource", request, cancellationToken,
                (c, m) => new ExtractResourceResponse { Error = c, Message = m });
        }

        public Task<ExtractAllResourcesResponse> ExtractAllResourcesAsync(ExtractAllResourcesRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<ExtractAllResourcesRequest, ExtractAllResourcesResponse>("extract-all-resources", request, cancellationToken,
                (c, m) => new ExtractAllResourcesResponse { Error = c, Message = m });
        }

        public Task<FindLibrariesResponse> FindLibrariesAsync(FindLibrariesRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<FindLibrariesRequest, FindLibrariesResponse>("find-libraries", request, cancellationToken,
                (c, m) => new FindLibrariesResponse { Error = c, Message = m });
        }

        public Task<FindVbProgramsResponse> FindVbProgramsAsync(FindVbProgramsRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<FindVbProgramsRequest, FindVbProgramsResponse>("find-vb-programs", request, cancellationToken,
                (c, m) => new FindVbProgramsResponse { Error = c, Message = m });
        }

        /// <summary>
        /// Close carries the same session header, which is how the service matches it to documents
        /// opened through this instance.
        /// </summary>
        public Task<CloseDocumentResponse> CloseDocumentAsync(CloseDocumentRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Post<CloseDocumentRequest, CloseDocumentResponse>("close", request, cancellationToken,
                (c, m) => new CloseDocumentResponse { Error = c, Message = m });
        }

        /// <summary>
        /// Shared transport for all operations. It serializes, optionally gzips, sends, reads the
        /// whole body, maps HTTP errors and deserialization failures through fail, and catches
        /// every exception. It does not throw for transport problems.
        /// </summary>
        private async Task<TResp> Post<TReq, TResp>(string operation, TReq request,
            CancellationToken ct, Func<string, string, TResp> fail) where TResp : class
        {
            // Declared outside the try so finally can dispose it. It stays null when the failure
            // happens before a response arrives.
            HttpResponseMessage response = null;
            try
            {
                // Au-delà de 4 Ko, le corps est compressé ici en gzip, avec l'en-tête
                // Content-Encoding posé explicitement.
                var payload = TransportJson.Serialize(request);
                HttpContent content;
                // Strictly greater: a payload exactly at the threshold is sent uncompressed.
                if (payload.Length > TransportJson.CompressRequestsAbove)
                {
                    // The service must honour Content-Encoding: gzip to read these larger
                    // requests.
                    content = new ByteArrayContent(TransportJson.Gzip(payload));
                    content.Headers.ContentEncoding.Add("gzip");
                }
                else content = new ByteArrayContent(payload);
                // Set after choosing the content, so both the plain and the gzipped bodies are
                // labelled JSON.
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                // The using disposes the request message and its content once sent, while the
                // response stays alive for reading.
                using (var httpRequest = new HttpRequestMessage(HttpMethod.Post, Route(operation)) { Content = content })
                {
                    // Clé de session : identifie les documents chargés par ce client.
                    httpRequest.Headers.TryAddWithoutValidation("X-Decompiler-Session", _session);
                    // Identité du poste de la licence, si elle est connue.
                    if (!string.IsNullOrEmpty(Device))
                        httpRequest.Headers.TryAddWithoutValidation("X-Decompiler-Device", Device);
                    // ResponseContentRead : la requête puis la lecture sont dans le try, donc
                    // l'annulation passe bien par le rattrapage d'OperationCanceledException plus bas.
                    response = await _http.SendAsync(httpRequest, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
                }
                // The body is read even for error statuses, because the licence branch may use it
                // as a reason.
                var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                // Any non-2xx status lands here.
                if (!response.IsSuccessStatusCode)
                {
                    // The numeric status is embedded in the messages below.
                    int statut = (int)response.StatusCode;
                    // 401/402/403 = la fonction n'est pas couverte par la licence. Un corps court
                    // et non JSON sert de raison lisible.
                    if (statut == 401 || statut == 402 || statut == 403)
                    {
                        // Defaults to empty, so a failed decode leaves no reason.
                        string raison = "";
                        // The body is trimmed before the length and JSON checks.
                        try { raison = System.Text.Encoding.UTF8.GetString(body).Trim(); } catch { }
                        // Example: "Licence expired" is kept, while a JSON body starting with "{"
                        // or a text over 200 characters is dropped in favour of the standard
                        // message.
                        if (raison.Length > 200 || raison.IndexOf('{') == 0) raison = "";
                        // Cause fine signalée par l'en-tête X-Decompiler-Deny : licence utilisée
                        // sur un autre poste.
                        string code = "licence_required";
                        // The header may carry several values; only the exact value
                        // "licence_on_other_device" replaces the default code, and the first match
                        // wins.
                        if (response.Headers.TryGetValues("X-Decompiler-Deny", out var raisons))
                            foreach (var r in raisons)
                                if (r == "licence_on_other_device") { code = r; break; }
                        return fail(code,
                            (raison.Length > 0 ? raison : "Cette opération n'est pas couverte par votre licence.")
                            + " (" + statut + ", opération « " + operation + " »)");
                    }
                    // Every other error status, including 404 and 5xx, becomes transport_failed
                    // with the status and reason phrase.
                    return fail("transport_failed",
                        "Le moteur distant a répondu " + statut + " " + response.ReasonPhrase
                        + " à l'opération « " + operation + " ».");
                }

                // Exceptions thrown by deserialization are caught by the general handler below.
                var result = TransportJson.Deserialize<TResp>(body);
                if (result == null)
                {
                    // Réponse non désérialisable : une erreur explicite plutôt qu'une réponse vide.
                    result = fail("transport_failed",
                        "Réponse illisible du moteur distant pour l'opération « " + operation
                        + " » (" + body.Length + " octets).");
                }
                // A successful result is returned as sent by the service, whatever its own Error
                // field holds.
                return result;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Reached only when the caller's token is cancelled. An HttpClient timeout also
                // raises a cancellation exception but falls through to the next handler.
                return fail("canceled", "Opération annulée.");
            }
            catch (Exception ex)
            {
                // Network errors, timeouts, serialization or gzip errors and other exceptions all
                // become transport_failed with the exception message.
                return fail("transport_failed", "Moteur distant injoignable ou en échec (« " + operation + " ») : " + ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns for error statuses.
                response?.Dispose();
            }
        }

        /// <summary>
        /// Produces a path relative to BaseAddress, so the client's base path is kept.
        /// </summary>
        private string Route(string operation)
        {
            // The leading slash is trimmed because "/api/..." would resolve from the host root and
            // drop any path in BaseAddress.
            return (_prefix + "/" + operation).TrimStart('/');
        }

        /// <summary>
        /// Does nothing for an injected client unless ownsClient was passed as true.
        /// </summary>
        public void Dispose()
        {
            if (_ownsClient) _http.Dispose();
        }
    }
}
