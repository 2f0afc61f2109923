using System;
using System.Collections.Generic;
using JallaNex.Decompiler.Service.Contract.Access;

namespace JallaNex.Decompiler.Service.AspNetCore
{
    /// <summary>
    /// Réglages du verrou de licence branché par <see cref="LicenceAccessGate"/>.
    /// Non mutable une fois branché ; les setters servent à remplir, pas à muter.
    /// </summary>
    public sealed class LicenceOptions
    {
        /// <summary>Produit dont la licence est exigée (« jallanex »).</summary>
        public string Product { get; set; } = "jallanex";

        /// <summary>Clés publiques de vérification des jetons.</summary>
        public IList<string> PublicKeys { get; } = new List<string>();

        /// <summary>Éditions que CE service accepte (insensible à la casse). Vide = toute édition.</summary>
        public ISet<string> AllowedEditions { get; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Opérations accessibles sans licence.</summary>
        public ISet<string> AnonymousOperations { get; } = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Opération exigée → fonction exigée du jeton (absent = simple licence valide).</summary>
        public IDictionary<string, string> RequiredFeatures { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Vues accessibles sans licence. Une vue non listée tombe sous la licence.</summary>
        public ISet<string> AnonymousViews { get; } = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Vues servies EN APERÇU sans licence valide.</summary>
        public ISet<string> PreviewViews { get; } = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Opérations exemptées UNIQUEMENT quand la requête ne nomme aucune vue et qu'aucun corps
        /// n'a été lu.</summary>
        public ISet<string> ViewGatedOperations { get; } = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Nom de l'en-tête portant le jeton (« Authorization »).</summary>
        public string HeaderName { get; set; } = "Authorization";

        /// <summary>Éditions dont les postes ne sont pas contrôlés : la licence compte, pas les machines.</summary>
        public ISet<string> UnlimitedSeatEditions { get; } =
            new HashSet<string>(new[] { "enterprise", "site" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>Délai entre deux transferts d'une licence — 24 h par défaut.</summary>
        public TimeSpan TransferCooldown { get; set; } = TimeSpan.FromHours(24);

        /// <summary>Contrôle des postes : <see cref="SeatPolicy.Observe"/> par défaut — rien n'est refusé.
        /// <see cref="Ancrage"/> fixe le stockage.</summary>
        public SeatPolicy Seats { get; set; }

        /// <summary>Stockage des ancrages, fixé par l'appelant.</summary>
        public IAncrageDePostes? Ancrage { get; set; }
    }
}
