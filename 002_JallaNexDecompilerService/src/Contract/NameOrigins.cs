namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>
    /// Provenance du nom effectif.
    /// </summary>
    public static class NameOrigins
    {
        /// <summary>Nom lu dans le binaire.</summary>
        public const string Binary = "binary";

        /// <summary>Nom tiré d'une bibliothèque de types.</summary>
        public const string TypeLib = "typelib";

        /// <summary>Nom fabriqué faute de mieux.</summary>
        public const string Synthesized = "synthesized";

        /// <summary>Nom donné par l'utilisateur.</summary>
        public const string User = "user";

        /// <summary>Provenance inconnue.</summary>
        public const string Unknown = "unknown";
    }

    /// <summary>
    /// Member order sets the numeric values. Invalid is 0, so a default-initialised value is
    /// Invalid; append new kinds at the end so existing numbers stay the same.
    /// </summary>
    public enum NodeIdKind
    {
        Invalid,
        Root,
        Folder,
        Object,
        Method,
        MemberAccessors,
        Unattributed,

        /// <summary>Dossier des événements d'un objet.</summary>
        EventSource,

        /// <summary>Interface implémentée par un objet.</summary>
        ImplementedInterface,

        /// <summary>Conteneur des ressources.</summary>
        ResourceFolder,

        /// <summary>Entrée du conteneur de ressources.</summary>
        Resource,

        /// <summary>Conteneur des structures.</summary>
        FormatFolder,

        /// <summary>Structure, feuille de <see cref="FormatFolder"/>.</summary>
        Structure,

        /// <summary>Champ d'une <see cref="Structure"/>.</summary>
        StructureField,
    }

    /// <summary>
    /// Static, Field and Global are distinct kinds; none of them stands in for another.
    /// </summary>
    public static class SymbolKinds
    {
        public const string Local = "local";

        public const string Param = "param";
        public const string Method = "method";
        public const string Static = "static";
        public const string Field = "field";
        public const string Global = "global";
        public const string External = "external";
        public const string Other = "other";
    }
}
namespace JallaNex.Decompiler.Service.Contract.Access
{
    /// <summary>Stockage des ancrages de licences sur les postes.</summary>
    public interface IAncrageDePostes
    {
        /// <summary>Lit l'ancrage d'une licence ; s'il est absent, ancre le poste demandeur (lit-ou-ancre).</summary>
        System.Threading.Tasks.Task<Ancrage> AncrerOuLireAsync(string licenceId, string device, System.DateTimeOffset now, System.Threading.CancellationToken ct = default);

        /// <summary>Transfère la licence sur le poste donné, dans la limite du délai entre transferts.</summary>
        System.Threading.Tasks.Task<ResultatTransfert> TransfererAsync(string licenceId, string device, System.DateTimeOffset now, System.TimeSpan delai, System.Threading.CancellationToken ct = default);
    }
    /// <summary>
    /// Contrôle des postes : <c>Observe</c> ne refuse rien, <c>Enforce</c> refuse un autre poste ancré.
    /// </summary>
    public enum SeatPolicy
    {
        /// <summary>
        /// Observe is 0, the enum default, so LicenceOptions.Seats starts as Observe unless it is
        /// set.
        /// </summary>
        Observe,
        /// <summary>
        /// In the gate, Enforce only takes effect when LicenceOptions.Ancrage is also set.
        /// </summary>
        Enforce
    }
}
