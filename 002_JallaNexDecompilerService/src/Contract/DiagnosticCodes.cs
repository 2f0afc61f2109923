/*
 * Snake-case codes that tag diagnostics. Several of them name a partial result: the symbol list,
 * search, format map, references, resources and both finders. Others name something unavailable,
 * missing, unrecoverable or failed, or control flow that is unstructured or unreachable. Their
 * level comes separately, from DiagnosticSeverities.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class DiagnosticCodes
    {
        public const string ReaderTrace = "reader_trace";
        public const string NoObjects = "no_objects";
        public const string SegmentsLexicalOnly = "segments_lexical_only";
        public const string HostResolverUnavailable = "host_resolver_unavailable";
        public const string NameOriginUnavailable = "name_origin_unavailable";
        public const string ProjectDataUnrecoverable = "project_data_unrecoverable";
        public const string ProcedureRenderFailed = "procedure_render_failed";
        public const string RenameNotEnumerated = "rename_not_enumerated";
        public const string SymbolListPartial = "symbol_list_partial";
        public const string SearchPartial = "search_partial";
        public const string SymbolKindUnserved = "symbol_kind_unserved";
        /// <summary>
        /// This is the same situation as AddressTargets.Outside, but spelled
        /// "address_outside_methods" rather than "outside-methods"; the two values are not
        /// interchangeable.
        /// </summary>
        public const string AddressOutsideMethods = "address_outside_methods";
        public const string FormatMapPartial = "format_map_partial";
        public const string LibraryUnavailable = "library_unavailable";
        public const string ControlFlowUnstructured = "control_flow_unstructured";
        public const string ControlFlowUnreachable = "control_flow_unreachable";
        public const string ReferencesPartial = "references_partial";
        public const string ResourcesPartial = "resources_partial";
        public const string LibraryFinderPartial = "library_finder_partial";
        /// <summary>
        /// This differs from LibraryPresences.Missing, whose value is plain "missing".
        /// </summary>
        public const string LibraryMissing = "library_missing";
        public const string ProgramFinderPartial = "program_finder_partial";
    }
}
