namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>
    /// Genres de bibliothèques référencées.
    /// </summary>
    public static class LibraryKinds
    {
        /// <summary>
        /// Shares the values project and typelib with LibraryCitations, but this is a separate set.
        /// </summary>
        public const string Project = "project";

        public const string TypeLib = "typelib";
    }
}
