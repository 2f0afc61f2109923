/*
 * Short string flags naming the service's optional features, from search and cross references to
 * binary patching and finders. Each flag is matched by its value, and several values differ from
 * their member names.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class Capabilities
    {
        public const string Search = "search";
        /// <summary>
        /// The value is "xrefs", not the member name.
        /// </summary>
        public const string CrossReferences = "xrefs";
        public const string HexView = "hex";
        /// <summary>
        /// The value is "vbp-export", not "project-export".
        /// </summary>
        public const string ProjectExport = "vbp-export";
        /// <summary>
        /// The value "pcode" also appears in ApiCatalogIds.Pcode and CodeKinds.Pcode.
        /// </summary>
        public const string PcodeDocuments = "pcode";
        public const string NativeDocuments = "native";
        public const string SemanticSegments = "semantic-segments";
        public const string SymbolList = "symbol-list";
        public const string AddressLookup = "address-lookup";
        public const string Rename = "rename";
        public const string ObjectBrowser = "object-browser";
        public const string ApiBrowser = "api-browser";
        public const string ControlFlow = "control-flow";
        public const string CallGraph = "call-graph";
        public const string DesignerLayout = "designer-layout";
        public const string BinaryPatch = "binary-patch";
        public const string Resources = "resources";
        public const string LibraryFinder = "library-finder";
        public const string ProgramFinder = "program-finder";
        public const string LocalFilesystem = "local-filesystem";
    }
}
