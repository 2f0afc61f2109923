// Stand-in for the decompiler engine: the real engine is not part of this code.
// Serves IDecompilerService from VB6 source files (.frm + .frx, .bas, .cls); every answer is computed from the file.
using System.Globalization;
using JallaNex.Decompiler.Service.Contract;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Stubs.Engine;

public sealed class SourceEngine : IDecompilerService, IDisposable
{
    private const string Licensed = "Opération réservée à la licence : le moteur de substitution ne la sert pas.";
    private readonly Dictionary<string, VbDocument> _documents = new(StringComparer.Ordinal);
    private int _opened;

    public Task<ServiceInfo> GetInfoAsync(CancellationToken cancellationToken = default) => Task.FromResult(new ServiceInfo
    {
        ContractVersion = "1.0",
        EngineVersion = "moteur de substitution 1.0 (lit les sources VB6 ; le moteur de décompilation n'est pas inclus)",
        Capabilities = new[] { Capabilities.ApiBrowser, Capabilities.ProgramFinder, Capabilities.LocalFilesystem },
    });

    public Task<OpenDocumentResponse> OpenDocumentAsync(OpenDocumentRequest request, CancellationToken cancellationToken = default)
    {
        static OpenDocumentResponse Fail(string error, string message) => new() { Error = error, Message = message };
        bool byPath = !string.IsNullOrWhiteSpace(request?.Path);
        if (request == null || byPath == (request.Content != null))
            return Task.FromResult(Fail(ErrorCodes.InvalidRequest, "Un document se désigne par son chemin ou par son contenu."));
        string path = byPath ? Path.GetFullPath(request.Path) : Path.GetFileName(request.FileName);
        if (byPath && !File.Exists(path)) return Task.FromResult(Fail(ErrorCodes.NotFound, "Fichier introuvable : " + request.Path));
        byte[] bytes;
        try { bytes = request.Content ?? File.ReadAllBytes(path); }
        catch (Exception ex) { return Task.FromResult(Fail(ErrorCodes.OpenFailed, "Fichier illisible : " + ex.Message)); }
        string folder = byPath ? Path.GetDirectoryName(path) ?? "" : "";
        var doc = VbDocument.Load(path, bytes, name => folder.Length > 0 && File.Exists(Path.Combine(folder, name)) ? File.ReadAllBytes(Path.Combine(folder, name)) : null);
        if (doc == null)
            return Task.FromResult(Fail(ErrorCodes.UnsupportedDocument, "Le moteur de substitution n'ouvre que des sources VB6 : .frm (avec son bloc de designer), .bas ou .cls."));
        string id;
        lock (_documents) _documents[id = "d" + ++_opened] = doc;
        var capabilities = new List<string> { Capabilities.ProjectExport, Capabilities.Rename, Capabilities.CrossReferences, Capabilities.SymbolList,
            Capabilities.Search, Capabilities.AddressLookup, Capabilities.ObjectBrowser, Capabilities.ControlFlow, Capabilities.CallGraph,
            Capabilities.HexView, Capabilities.LibraryFinder, Capabilities.BinaryPatch };
        if (doc.Form != null) capabilities.AddRange(new[] { Capabilities.DesignerLayout, Capabilities.Resources });
        var diagnostics = new List<DiagnosticDto> { Info(DiagnosticCodes.SegmentsLexicalOnly, "Segments lexicaux : la source VB6 est lue telle quelle, aucun binaire compilé n'est analysé.") };
        diagnostics.AddRange(doc.Missing.Select(name => new DiagnosticDto { Severity = DiagnosticSeverities.Warning, Code = DiagnosticCodes.ResourcesPartial, Message = name + " absent à côté du document : ses ressources ne se lisent pas." }));
        return Task.FromResult(new OpenDocumentResponse
        {
            DocumentId = id, DisplayName = doc.FileName, RootNodeId = NodeIds.Root, RootViews = doc.Nodes[NodeIds.Root].Dto.Views, CodeKind = CodeKinds.Unknown,
            Capabilities = capabilities.ToArray(), Diagnostics = diagnostics.ToArray(),
            SymbolKinds = doc.Scope.Values.Concat(doc.Procedures.SelectMany(p => p.Scope!.Values)).Select(s => s.Kind).Distinct().ToArray(),
        });
    }

    public Task<CloseDocumentResponse> CloseDocumentAsync(CloseDocumentRequest request, CancellationToken cancellationToken = default)
    {
        lock (_documents)
            return Task.FromResult(_documents.Remove(request?.DocumentId ?? "") ? new CloseDocumentResponse()
                : new CloseDocumentResponse { Error = ErrorCodes.NotFound, Message = "Document inconnu." });
    }

    public Task<GetChildrenResponse> GetChildrenAsync(GetChildrenRequest request, CancellationToken cancellationToken = default) =>
        Serve(request?.DocumentId, request?.NodeId, (doc, node) => new GetChildrenResponse { Nodes = doc.ChildrenOf(node.Dto.Id).Select(n => n.Dto).ToArray() },
            (e, m) => new GetChildrenResponse { Error = e, Message = m });

    public Task<DecompileResponse> DecompileAsync(DecompileRequest request, CancellationToken cancellationToken = default) =>
        Serve(request?.DocumentId, request?.NodeId, (doc, node) =>
        {
            string view = request!.View.Length > 0 ? request.View : node.Dto.Views.FirstOrDefault() ?? "";
            return node.Dto.Views.Contains(view)
                ? new DecompileResponse { Code = Render.View(doc, node, view, request.Preview) }
                : new DecompileResponse { Error = ErrorCodes.Unsupported, Message = "La vue « " + view + " » n'est pas servie pour « " + node.Dto.Name + " »." };
        }, (e, m) => new DecompileResponse { Error = e, Message = m });

    public Task<SearchResponse> SearchAsync(SearchRequest request, CancellationToken cancellationToken = default) =>
        Serve(request?.DocumentId, null, (doc, _) =>
        {
            if (request!.Query.Length == 0) return new SearchResponse { Error = ErrorCodes.InvalidRequest, Message = "Texte à chercher vide." };
            string[] areas = request.Areas.Length > 0 ? request.Areas : SearchAreas.All.ToArray();
            int max = request.MaxResults > 0 ? request.MaxResults : 1000, lines = 0;
            var comparison = request.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var hits = new List<SearchHitDto>();
            bool limited = false;
            void Scan(string area, string text, VbNode node, string name, string view, int line)
            {
                lines++;
                for (int at = text.IndexOf(request.Query, comparison); at >= 0; at = text.IndexOf(request.Query, at + 1, comparison))
                {
                    if (hits.Count >= max) { limited = true; return; }
                    hits.Add(new SearchHitDto { Area = area, NodeId = node.Dto.Id, NodeName = name, ObjectName = doc.Name, ViewId = view, Line = line, Column = at, Length = request.Query.Length, Text = text.Trim() });
                }
            }
            var objectNode = doc.Nodes[doc.ObjectNodeId];
            if (areas.Contains(SearchAreas.Designer) && doc.Form != null)
                foreach (var control in doc.Controls)
                    foreach (var property in control.Properties.Where(p => p.Name is "Caption" or "Text" or "ToolTipText"))
                        Scan(SearchAreas.Designer, doc.Lines[property.Line].Text, objectNode, control.Name, ViewIds.Designer, property.Line - doc.Form.BeginLine);
            if (areas.Contains(SearchAreas.Code))
                for (int k = doc.CodeStart; k < doc.Lines.Count; k++)
                {
                    var proc = doc.ProcedureAt(k);
                    Scan(SearchAreas.Code, doc.Lines[k].Text, proc ?? objectNode, (proc ?? objectNode).Dto.Name, ViewIds.Source, k - (proc ?? objectNode).FirstLine);
                }
            return new SearchResponse
            {
                Hits = hits.ToArray(),
                Coverage = new SearchCoverageDto
                {
                    Areas = areas, ProceduresScanned = areas.Contains(SearchAreas.Code) ? doc.Procedures.Count : 0, DesignersScanned = areas.Contains(SearchAreas.Designer) && doc.Form != null ? 1 : 0,
                    LinesScanned = lines, Hits = hits.Count, LimitReached = limited, MaxResults = max, ScopeName = doc.Name, Complete = !limited,
                },
            };
        }, (e, m) => new SearchResponse { Error = e, Message = m });

    public Task<ResolveAddressResponse> ResolveAddressAsync(ResolveAddressRequest request, CancellationToken cancellationToken = default) =>
        Serve(request?.DocumentId, null, (doc, _) =>
        {
            ulong address = request!.Address;
            string text = request.Text.Trim();
            if (request.FileOffset.HasValue) address = VbDocument.ImageBase + (ulong)Math.Max(0, request.FileOffset.Value);
            else if (doc.Nodes.TryGetValue(text, out var named)) address = named.Dto.Address ?? 0;
            else if (text.Length > 0 && !ulong.TryParse(text.Replace("0x", "").Replace("0X", "").Replace("&H", "").Replace("&h", "").TrimEnd('&', 'h', 'H'),
                         NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address))
                return new ResolveAddressResponse { Error = ErrorCodes.InvalidRequest, Message = "Adresse illisible : « " + text + " » (hexadécimal, ou identifiant de nœud)." };
            if (address < VbDocument.ImageBase || address - VbDocument.ImageBase >= (ulong)doc.Bytes.Length)
                return new ResolveAddressResponse { Address = address, Message = "L'adresse " + address.ToString("X8") + " tombe hors du fichier (base " + VbDocument.ImageBase.ToString("X8") + ", " + doc.Bytes.Length + " octets)." };
            long offset = (long)(address - VbDocument.ImageBase);
            int line = doc.LineAt(offset);
            var proc = doc.ProcedureAt(line);
            var form = doc.Form;
            if (proc != null)
                return new ResolveAddressResponse
                {
                    Target = AddressTargets.Method, NodeId = proc.Dto.Id, NodeName = proc.Dto.Name, ObjectName = doc.Name, Offset = (int)(address - proc.Dto.Address!.Value),
                    View = ViewIds.Disassembly, Address = address, MethodAddress = proc.Dto.Address, Line = line - proc.FirstLine, FileOffset = offset, SectionName = "code",
                };
            bool designer = form != null && line >= form.BeginLine && line <= form.EndLine;
            bool code = line >= doc.CodeStart;
            return new ResolveAddressResponse
            {
                Target = AddressTargets.Outside, NodeId = designer || code ? doc.ObjectNodeId : "", NodeName = designer || code ? doc.Name : "", ObjectName = doc.Name,
                View = designer ? ViewIds.Designer : code ? ViewIds.Disassembly : "", Address = address, Line = designer ? line - form!.BeginLine : code ? line - doc.CodeStart : -1,
                FileOffset = offset, SectionName = designer ? "designer" : code ? "déclarations" : "en-tête",
                Message = "L'adresse " + address.ToString("X8") + " tombe hors des procédures (ligne " + (line + 1) + ").",
                Diagnostics = new[] { Info(DiagnosticCodes.AddressOutsideMethods, "Ligne " + (line + 1) + " hors des procédures.") },
            };
        }, (e, m) => new ResolveAddressResponse { Error = e, Message = m });

    public Task<BrowseLibrariesResponse> BrowseLibrariesAsync(BrowseLibrariesRequest request, CancellationToken cancellationToken = default) =>
        Serve(request?.DocumentId, null, (doc, _) =>
        {
            var libraries = new List<BrowsableLibraryDto> { new() { Id = LibraryKinds.Project + ":" + doc.Name, Name = doc.Name, Kind = LibraryKinds.Project, Description = "Projet du document " + doc.FileName, Location = doc.Path, Available = true } };
            libraries.AddRange(doc.Libraries.Where(l => l.Citation == LibraryCitations.TypeLib).Select(l => new BrowsableLibraryDto
            {
                Id = l.Id, Name = Path.GetFileNameWithoutExtension(l.FileName.Replace('\\', '/')), Kind = LibraryKinds.TypeLib, Description = l.Description,
                Location = l.Found.Length > 0 ? l.Found : l.FileName, Available = l.Found.Length > 0,
            }));
            if (request!.LibraryId.Length == 0) return new BrowseLibrariesResponse { Libraries = libraries.ToArray() };
            var library = libraries.FirstOrDefault(l => l.Id == request.LibraryId);
            if (library == null) return new BrowseLibrariesResponse { Error = ErrorCodes.NotFound, Message = "Bibliothèque inconnue : " + request.LibraryId };
            if (library.Kind != LibraryKinds.Project)
                return new BrowseLibrariesResponse
                {
                    Libraries = new[] { library },
                    Diagnostics = new[] { new DiagnosticDto { Severity = DiagnosticSeverities.Warning, Code = DiagnosticCodes.LibraryUnavailable, Message = library.Name + " : le moteur de substitution ne lit pas les bibliothèques de types." } },
                };
            library.ClassesLoaded = true;
            library.Classes = new[]
            {
                new BrowsableClassDto
                {
                    Name = doc.Name, NodeId = doc.ObjectNodeId, HasCode = doc.Procedures.Count > 0,
                    Kind = doc.Kind == NodeKinds.Form ? BrowsableClassKinds.Form : doc.Kind == NodeKinds.Module ? BrowsableClassKinds.Module : BrowsableClassKinds.Class,
                    Declaration = doc.Form != null ? doc.Lines[doc.Form.BeginLine].Text.Trim() : "Attribute VB_Name = \"" + doc.Name + "\"",
                    Members = doc.Scope.Values.Where(s => s.MemberKind.Length > 0).Select(s => new BrowsableMemberDto
                    {
                        Name = s.Name, Kind = s.MemberKind, Declaration = s.Declaration, DeclarationSegments = Segments(doc, s.Declaration),
                        NodeId = s.TargetNodeId, HasCode = s.Kind == SymbolKinds.Method,
                    }).ToArray(),
                },
            };
            library.Classes[0].DeclarationSegments = Segments(doc, library.Classes[0].Declaration);
            return new BrowseLibrariesResponse { Libraries = new[] { library } };
        }, (e, m) => new BrowseLibrariesResponse { Error = e, Message = m });

    public Task<BrowseApiResponse> BrowseApiAsync(BrowseApiRequest request, CancellationToken cancellationToken = default)
    {
        VbDocument[] documents;
        lock (_documents) documents = _documents.Values.ToArray();
        string catalogId = request?.CatalogId ?? "";
        if (catalogId.Length > 0 && catalogId != ApiCatalogIds.Declares)
            return Task.FromResult(new BrowseApiResponse { Error = ErrorCodes.NotFound, Message = "Catalogue inconnu : " + catalogId });
        var catalog = new ApiCatalogDto
        {
            Id = ApiCatalogIds.Declares, Name = "Declare", Description = "Instructions Declare des documents ouverts",
            Source = string.Join(", ", documents.Where(d => d.Declares.Count > 0).Select(d => d.FileName)), Available = documents.Any(d => d.Declares.Count > 0),
        };
        if (!catalog.Available) catalog.Unavailable = "Aucune instruction Declare dans les documents ouverts.";
        if (catalogId.Length > 0)
            catalog.Entries = documents.SelectMany(d => d.Declares.Select(x => new ApiEntryDto
            {
                Name = x.Name, Group = x.Lib, Declaration = x.Statement, DeclarationSegments = Segments(d, x.Statement), ReturnType = x.ReturnType,
                Params = x.Params.Select(p => new ApiParamDto { Declaration = p, DeclarationSegments = Segments(d, p) }).ToArray(),
                Notes = (x.Alias.Length > 0 ? "Alias « " + x.Alias + " » — " : "") + d.FileName + ", ligne " + (x.Line + 1),
            })).ToArray();
        return Task.FromResult(new BrowseApiResponse { Catalogs = new[] { catalog } });
    }

    public Task<GetDesignerLayoutResponse> GetDesignerLayoutAsync(GetDesignerLayoutRequest request, CancellationToken cancellationToken = default) =>
        Serve(request?.DocumentId, request?.NodeId, (doc, _) => doc.Form == null ? new GetDesignerLayoutResponse { Error = ErrorCodes.Unsupported, Message = doc.Name + " n'a pas de designer." }
            : new GetDesignerLayoutResponse { Layout = new DesignerLayoutDto { Controls = doc.Controls.Select(c => Designer.Control(doc, c)).ToArray() } },
            (e, m) => new GetDesignerLayoutResponse { Error = e, Message = m });

    public Task<GetDesignerPropertiesResponse> GetDesignerPropertiesAsync(GetDesignerPropertiesRequest request, CancellationToken cancellationToken = default) =>
        Serve(request?.DocumentId, request?.NodeId, (doc, _) => doc.Form == null ? new GetDesignerPropertiesResponse { Error = ErrorCodes.Unsupported, Message = doc.Name + " n'a pas de designer." }
            : new GetDesignerPropertiesResponse(), (e, m) => new GetDesignerPropertiesResponse { Error = e, Message = m });

    public Task<ReadBytesResponse> ReadBytesAsync(ReadBytesRequest request, CancellationToken cancellationToken = default) =>
        Serve(request?.DocumentId, null, (doc, _) =>
        {
            if (request!.Offset < 0 || request.Length < 0) return new ReadBytesResponse { Error = ErrorCodes.InvalidRequest, Message = "Position ou longueur négative." };
            int start = (int)Math.Min(request.Offset, doc.Bytes.Length), count = Math.Min(request.Length, doc.Bytes.Length - start);
            return new ReadBytesResponse { Offset = start, TotalSize = doc.Bytes.Length, Bytes = doc.Bytes[start..(start + count)] };
        }, (e, m) => new ReadBytesResponse { Error = e, Message = m });

    public Task<PatchBinaryResponse> PatchBinaryAsync(PatchBinaryRequest request, CancellationToken cancellationToken = default) =>
        Serve(request?.DocumentId, null, (doc, _) =>
        {
            byte[] copy = (byte[])doc.Bytes.Clone();
            foreach (var edit in request!.Edits)
            {
                if (edit.FileOffset < 0 || edit.FileOffset + edit.Bytes.Length > copy.Length)
                    return new PatchBinaryResponse { Error = ErrorCodes.PatchRefused, Message = "Modification hors du fichier à la position " + edit.FileOffset + "." };
                edit.Bytes.CopyTo(copy, edit.FileOffset);
            }
            string copyPath = request.OutputPath.Length > 0 ? request.OutputPath : Path.Combine(Path.GetTempPath(), "jallanex-stand-in", Guid.NewGuid().ToString("N"), doc.FileName);
            if (doc.Path.Length > 0 && string.Equals(Path.GetFullPath(copyPath), Path.GetFullPath(doc.Path), StringComparison.Ordinal))
                return new PatchBinaryResponse { Error = ErrorCodes.PatchRefused, Message = "La copie ne peut pas remplacer le fichier ouvert." };
            Directory.CreateDirectory(Path.GetDirectoryName(copyPath)!);
            File.WriteAllBytes(copyPath, copy);
            return new PatchBinaryResponse { Path = copyPath, Diagnostics = new[] { Info("", request.Edits.Length + " modification(s) écrite(s) dans une copie de " + doc.FileName + " ; le fichier ouvert reste intact.") } };
        }, (e, m) => new PatchBinaryResponse { Error = e, Message = m });

    public Task<GetResourcesResponse> GetResourcesAsync(GetResourcesRequest request, CancellationToken cancellationToken = default) =>
        Serve(request?.DocumentId, null, (doc, _) =>
        {
            var items = doc.Resources.Select(r => new ResourceItemDto { Id = NodeIds.Resource(r.Key), TypeName = r.TypeName, Name = r.Key, Bytes = r.Data.Length, FileOffset = r.Offset, RenderKind = r.RenderKind, Note = r.Note }).ToArray();
            var coverage = new ResourceCoverageDto
            {
                Total = items.Length, Images = doc.Resources.Count(r => r.Readable && r.RenderKind == ResourceRenderKinds.Image), Texts = doc.Resources.Count(r => r.Readable && r.RenderKind == ResourceRenderKinds.Text),
                Raw = doc.Resources.Count(r => r.Readable && r.RenderKind == ResourceRenderKinds.Bytes), Unreadable = doc.Resources.Count(r => !r.Readable), TotalBytes = doc.Resources.Sum(r => (long)r.Data.Length),
            };
            if (request!.ResourceId.Length == 0) return new GetResourcesResponse { Items = items, Coverage = coverage };
            var blob = doc.Resources.FirstOrDefault(r => NodeIds.Resource(r.Key) == request.ResourceId);
            if (blob == null) return new GetResourcesResponse { Error = ErrorCodes.NotFound, Message = "Ressource inconnue : " + request.ResourceId };
            return new GetResourcesResponse
            {
                Items = items, Coverage = coverage,
                Content = new ResourceContentDto
                {
                    Id = request.ResourceId, RenderKind = blob.RenderKind, Note = blob.Note, TotalBytes = blob.Data.Length, Bytes = blob.Data, TextLines = blob.TextLines,
                    Image = blob.Image is { } image ? new ResourceImageDto { Decoded = true, Width = image.Width, Height = image.Height, Bgra = image.Bgra }
                        : blob.RenderKind == ResourceRenderKinds.Image ? new ResourceImageDto() : null,
                },
            };
        }, (e, m) => new GetResourcesResponse { Error = e, Message = m });

    public Task<ExtractResourceResponse> ExtractResourceAsync(ExtractResourceRequest request, CancellationToken cancellationToken = default) =>
        Serve(request?.DocumentId, null, (doc, _) => doc.Resources.FirstOrDefault(r => r.Readable && NodeIds.Resource(r.Key) == request!.ResourceId) is { } blob
            ? new ExtractResourceResponse { FileName = FileNameOf(blob), Bytes = blob.Data }
            : new ExtractResourceResponse { Error = ErrorCodes.NotFound, Message = "Ressource inconnue ou illisible : " + request!.ResourceId },
            (e, m) => new ExtractResourceResponse { Error = e, Message = m });

    public Task<ExtractAllResourcesResponse> ExtractAllResourcesAsync(ExtractAllResourcesRequest request, CancellationToken cancellationToken = default) =>
        Serve(request?.DocumentId, null, (doc, _) => new ExtractAllResourcesResponse
        {
            Files = doc.Resources.Where(r => r.Readable).Select(r => new ExportedFileDto { RelativePath = FileNameOf(r), Binary = r.Data }).ToArray(),
            Diagnostics = doc.Resources.Where(r => !r.Readable).Select(r => new DiagnosticDto { Severity = DiagnosticSeverities.Warning, Code = DiagnosticCodes.ResourcesPartial, Message = r.Key + " : " + r.Note }).ToArray(),
        }, (e, m) => new ExtractAllResourcesResponse { Error = e, Message = m });

    public Task<FindLibrariesResponse> FindLibrariesAsync(FindLibrariesRequest request, CancellationToken cancellationToken = default) =>
        Serve(request?.DocumentId, null, (doc, _) =>
        {
            string[] probed = doc.ProbedDirectories().Where(d => d.Length > 0 && Directory.Exists(d)).ToArray();
            var found = doc.Libraries.Select(l => new FoundLibraryDto
            {
                Name = Path.GetFileName(l.FileName.Replace('\\', '/')), Presence = l.Presence, Path = l.Found,
                Note = (l.Citation == LibraryCitations.Import ? "Declare" : "Object=/Reference=") + ", ligne " + (l.Line + 1),
            }).ToList();
            int cited = found.Count;
            foreach (string file in probed.Take(1).SelectMany(d => Directory.EnumerateFiles(d)).Where(f => Path.GetExtension(f).ToLowerInvariant() is ".dll" or ".ocx" or ".tlb").Order(StringComparer.Ordinal))
                if (!found.Any(f => f.Path == file))
                    found.Add(new FoundLibraryDto { Name = Path.GetFileName(file), Presence = LibraryPresences.BesideDocument, Path = file, Note = "dans le dossier du document, non citée" });
            return new FindLibrariesResponse
            {
                Libraries = found.ToArray(),
                Coverage = new LibraryFinderCoverageDto { Total = cited, Present = found.Take(cited).Count(f => f.Path.Length > 0), Missing = found.Take(cited).Count(f => f.Path.Length == 0), ProbedDirectories = probed },
                Diagnostics = probed.Length < 2 ? new[] { Info(DiagnosticCodes.LibraryFinderPartial, "Pas de dossier système sur ce poste : seul le dossier du document est sondé.") } : Array.Empty<DiagnosticDto>(),
            };
        }, (e, m) => new FindLibrariesResponse { Error = e, Message = m });

    public Task<FindVbProgramsResponse> FindVbProgramsAsync(FindVbProgramsRequest request, CancellationToken cancellationToken = default)
    {
        string folder = request?.Folder ?? "";
        if (folder.Length == 0 || !Directory.Exists(folder))
            return Task.FromResult(new FindVbProgramsResponse { Error = ErrorCodes.NotFound, Message = "Dossier introuvable : " + folder });
        var files = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".frm" or ".bas" or ".cls").Take(1001).Order(StringComparer.Ordinal).ToList();
        return Task.FromResult(new FindVbProgramsResponse
        {
            Programs = files.Take(1000).Select(f => new FoundProgramDto { Path = f, Name = Path.GetFileName(f), Kind = CodeKinds.Unknown }).ToArray(),
            Diagnostics = files.Count > 1000 ? new[] { Info(DiagnosticCodes.ProgramFinderPartial, "Liste arrêtée à 1000 fichiers.") } : Array.Empty<DiagnosticDto>(),
        });
    }

    // The operations only a licence opens: never reached behind the gate, since no licence can exist.
    public Task<ExportProjectResponse> ExportProjectAsync(ExportProjectRequest request, CancellationToken cancellationToken = default) => Task.FromResult(new ExportProjectResponse { Error = ErrorCodes.Unsupported, Message = Licensed });
    public Task<SymbolInfoResponse> GetSymbolAsync(SymbolInfoRequest request, CancellationToken cancellationToken = default) => Task.FromResult(new SymbolInfoResponse { Error = ErrorCodes.Unsupported, Message = Licensed });
    public Task<RenameSymbolResponse> RenameSymbolAsync(RenameSymbolRequest request, CancellationToken cancellationToken = default) => Task.FromResult(new RenameSymbolResponse { Error = ErrorCodes.Unsupported, Message = Licensed });
    public Task<GetReferencesResponse> GetReferencesAsync(GetReferencesRequest request, CancellationToken cancellationToken = default) => Task.FromResult(new GetReferencesResponse { Error = ErrorCodes.Unsupported, Message = Licensed });
    public Task<ListSymbolsResponse> ListSymbolsAsync(ListSymbolsRequest request, CancellationToken cancellationToken = default) => Task.FromResult(new ListSymbolsResponse { Error = ErrorCodes.Unsupported, Message = Licensed });
    public Task<GetControlFlowResponse> GetControlFlowAsync(GetControlFlowRequest request, CancellationToken cancellationToken = default) => Task.FromResult(new GetControlFlowResponse { Error = ErrorCodes.Unsupported, Message = Licensed });
    public Task<GetCallGraphResponse> GetCallGraphAsync(GetCallGraphRequest request, CancellationToken cancellationToken = default) => Task.FromResult(new GetCallGraphResponse { Error = ErrorCodes.Unsupported, Message = Licensed });
    public Task<GetFormatMapResponse> GetFormatMapAsync(GetFormatMapRequest request, CancellationToken cancellationToken = default) => Task.FromResult(new GetFormatMapResponse { Error = ErrorCodes.Unsupported, Message = Licensed });

    public void Dispose()
    {
        lock (_documents) _documents.Clear();
    }

    /// <summary>Finds the document (and the node, when nodeId is not null; empty = the root) and runs the body, or answers not_found.</summary>
    private Task<T> Serve<T>(string? documentId, string? nodeId, Func<VbDocument, VbNode, T> body, Func<string, string, T> fail)
    {
        VbDocument? doc;
        lock (_documents) _documents.TryGetValue(documentId ?? "", out doc);
        if (doc == null) return Task.FromResult(fail(ErrorCodes.NotFound, "Document inconnu : " + documentId));
        string id = string.IsNullOrEmpty(nodeId) ? NodeIds.Root : nodeId;
        return Task.FromResult(doc.Nodes.TryGetValue(id, out var node) ? body(doc, node) : fail(ErrorCodes.NotFound, "Nœud inconnu : " + id));
    }

    private static CodeSegmentDto[] Segments(VbDocument doc, string text)
    {
        var listing = new Listing();
        listing.Lines.Add(text);
        Render.Tokens(listing, doc, -1, text, 0, false);
        return listing.Segments.ToArray();
    }

    private static string FileNameOf(FrxBlob blob) => string.Concat(blob.Key.Select(c => char.IsLetterOrDigit(c) || c == '.' ? c : '_')) + blob.Extension;

    private static DiagnosticDto Info(string code, string message) => new() { Severity = DiagnosticSeverities.Info, Code = code, Message = message };
}
