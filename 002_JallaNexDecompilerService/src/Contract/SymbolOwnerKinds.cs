/*
 * Labels for what owns a symbol: a procedure, class, form, module, user control or project, an
 * external library, or unknown.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class SymbolOwnerKinds
    {
        public const string Unknown = "unknown";
        public const string Procedure = "procedure";
        /// <summary>
        /// The value "class" matches BrowsableClassKinds.Class and ExportedFileKinds.ClassModule.
        /// </summary>
        public const string ClassModule = "class";
        public const string Form = "form";
        public const string Module = "module";
        public const string UserControl = "usercontrol";
        public const string Project = "project";
        public const string ExternalLibrary = "external-library";
    }
}
