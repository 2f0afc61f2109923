namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>
    /// Présence relevée d'une bibliothèque — jamais un verdict sur son exécutabilité.
    /// </summary>
    public static class LibraryPresences
    {
        public const string BesideDocument = "beside-document";

        public const string System = "system";

        public const string Registered = "registered";

        public const string Missing = "missing";

        /// <summary>
        /// NotProbed differs from Missing: no check was made, so absence is not established.
        /// </summary>
        public const string NotProbed = "not-probed";
    }
}
