namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>
    /// Genres de régions de la carte de format d'un binaire.
    /// </summary>
    public static class FormatRegionKinds
    {
        /// <summary>La signature, les tables, le COFF, les sections.</summary>
        public const string Pe = "pe";

        /// <summary>
        /// Project, Form and Object share their values with other catalogues, but this set is
        /// separate and compared on its own.
        /// </summary>
        public const string Project = "project";

        public const string Reference = "reference";

        public const string Object = "object";

        public const string Form = "form";

        public const string Control = "control";

        public const string Table = "table";
    }
}
