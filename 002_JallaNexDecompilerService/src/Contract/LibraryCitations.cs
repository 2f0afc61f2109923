namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>
    /// Origine d'une citation de bibliothèque.
    /// </summary>
    public static class LibraryCitations
    {
        public const string Import = "import";

        public const string TypeLib = "typelib";

        /// <summary>
        /// Serialized as project, although the constant is named ProjectOwn.
        /// </summary>
        public const string ProjectOwn = "project";
    }
}
