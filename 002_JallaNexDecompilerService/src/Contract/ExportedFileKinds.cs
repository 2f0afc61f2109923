/*
 * Labels for the kinds of file that a project export produces.
 */
namespace JallaNex.Decompiler.Service.Contract
{
    public static class ExportedFileKinds
    {
        /// <summary>
        /// The project file uses "vbp", VB's project file extension, while the other kinds are
        /// spelled out.
        /// </summary>
        public const string Project = "vbp";

        public const string Form = "form";
        public const string ClassModule = "class";
        public const string Module = "module";
        public const string Notes = "notes";
        public const string Resource = "resource"; // images / fichiers de ressources du projet
    }
}
