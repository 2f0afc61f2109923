namespace JallaNex.Decompiler.Service.Remote
{
    /// <summary>
    /// Catalogue d'opérations et d'en-têtes du transport distant du service de décompilation.
    /// </summary>
    public static class RemoteOperations
    {
        public const string DefaultPrefix = "/api/decompiler";
        public const string SessionHeader = "X-Decompiler-Session";
        /// <summary>
        /// LicenceAccessGate reads this header for seat checks in enforced mode. A missing or
        /// malformed value lets the request through.
        /// </summary>
        public const string DeviceHeader = "X-Decompiler-Device";
        public const string DenyCodeHeader = "X-Decompiler-Deny";

        public const string GetInfo = "info";
        public const string OpenDocument = "open";
        public const string CloseDocument = "close";
        public const string GetChildren = "children";
        /// <summary>
        /// This is the only operation that the standard tier puts in ViewGatedOperations.
        /// </summary>
        public const string Decompile = "decompile";
        public const string ExportProject = "export-project";
        public const string GetSymbol = "symbol";
        public const string RenameSymbol = "rename-symbol";
        public const string GetReferences = "references";
        public const string ListSymbols = "list-symbols";
        public const string Search = "search";
        public const string ResolveAddress = "resolve-address";
        public const string BrowseLibraries = "browse-libraries";
        public const string BrowseApi = "browse-api";
        public const string GetControlFlow = "control-flow";
        public const string GetCallGraph = "call-graph";
        public const string GetDesignerLayout = "designer-layout";
        public const string ReadBytes = "read-bytes";
        public const string GetFormatMap = "format-map";
        public const string GetDesignerProperties = "designer-properties";
        /// <summary>
        /// The standard tier makes this operation anonymous, but the standard catalogue then
        /// requires "patch", so the token is checked.
        /// </summary>
        public const string PatchBinary = "patch-binary";
        /// <summary>
        /// The same string also appears in Capabilities.Resources and as a feature name.
        /// </summary>
        public const string GetResources = "resources";
        public const string ExtractResource = "extract-resource";
        public const string ExtractAllResources = "extract-all-resources";
        public const string FindLibraries = "find-libraries";
        public const string FindVbPrograms = "find-vb-programs";
    }
}
