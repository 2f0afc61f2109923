namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>
    /// Identifiants du catalogue d'API servi par ce service. Non énumérés : un nouvel identifiant
    /// n'exige pas de changement de contrat. Le casing est figé.
    /// </summary>
    public static class ApiCatalogIds
    {
        /// <summary>Exports du runtime MSVBVM60.</summary>
        public const string RuntimeExports = "msvbvm60";

        /// <summary>Instructions P-code.</summary>
        public const string Pcode = "pcode";

        /// <summary>Contrôles VB.</summary>
        public const string Controls = "controls";

        /// <summary>Déclarations Declare.</summary>
        public const string Declares = "declare";
    }
}
