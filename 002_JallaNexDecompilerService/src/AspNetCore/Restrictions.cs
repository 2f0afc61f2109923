namespace JallaNex.Decompiler.Service.AspNetCore
{
    /// <summary>Restrictions communes.</summary>
    public static class Restrictions
    {
        /// <summary>Accès en aperçu.</summary>
        public const string Preview = "preview";
    }
}
