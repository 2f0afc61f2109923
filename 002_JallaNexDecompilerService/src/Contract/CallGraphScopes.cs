namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>
    /// Ce que désigne la racine d'un graphe d'appels.
    /// </summary>
    public static class CallGraphScopes
    {
        /// <summary>Un objet du document.</summary>
        public const string Object = "object";

        /// <summary>Un document entier.</summary>
        public const string Document = "document";
    }
}
