namespace JallaNex.Decompiler.Service.AspNetCore
{
    /// <summary>Clé d'un document à partir de son identifiant.</summary>
    public interface IDocumentIdentity
    {
        /// <summary>
        /// Returns the key for the document named by documentId; callers pass the raw identifier.
        /// </summary>
        string DocumentKey(string documentId);
    }
}
