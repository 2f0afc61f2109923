using System;
using System.Collections.Generic;

namespace JallaNex.Decompiler.Service.AspNetCore
{
    /// <summary>
    /// Transcription réutilisable du verrou de fonctions standard pour le décompilateur, distinct du
    /// <see cref="LicenceTiers"/> commun : certaines actions y demandent une fonction précise.
    /// </summary>
    public static class LicenceFeatureMap
    {
        /// <summary>Actions sensibles du catalogue standard du décompilateur et fonctions attendues.</summary>
        public static IReadOnlyDictionary<string, string> CatalogueStandard { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["export-project"] = "export",
                ["patch-binary"] = "patch",
                ["resources"] = "resources",
                ["extract-resource"] = "resources",
                ["extract-all-resources"] = "resources",
                ["format-map"] = "structures",
            };

        /// <summary>Rend les exigences de fonction par défaut, sans écraser une configuration explicite.</summary>
        /// <param name="options">Options complétées.</param>
        public static LicenceOptions AppliquerCatalogueStandard(LicenceOptions options)
        {
            // Mutates the given instance and returns it, so it can be chained after a LicenceTiers
            // factory.
            if (options is null) throw new ArgumentNullException(nameof(options));
            foreach (KeyValuePair<string, string> entree in CatalogueStandard)
            {
                // Existing entries win: only operations with no configured feature get the
                // catalogue value, so a second call changes nothing.
                if (!options.RequiredFeatures.ContainsKey(entree.Key))
                    options.RequiredFeatures[entree.Key] = entree.Value;
            }

            return options;
        }
    }
}
