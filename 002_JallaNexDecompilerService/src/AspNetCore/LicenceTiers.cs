using System;

namespace JallaNex.Decompiler.Service.AspNetCore
{
    /// <summary>
    /// Grilles de licence communes : deux fabriques nommant l'intention, le binaire de bureau et le
    /// service en ligne.
    /// </summary>
    public static class LicenceTiers
    {
        /// <summary>Le tiers commun : opérations de lecture accessibles sans licence, décompilation exemptée
        /// sur la forme sans vue ni corps, vues désassemblage, p-code, designer et projet libres, source et IR
        /// servies en aperçu, export soumis à la fonction « export ».</summary>
        public static LicenceOptions Standard(LicenceOptions options)
        {
            if (options is null) throw new ArgumentNullException(nameof(options));
            // Some of these names, such as resources and patch-binary, are also in the feature
            // catalogue; in the gate, a required feature overrides the anonymous listing.
            foreach (string operation in new[]
            {
                "info", "open", "close", "children", "read-bytes", "resources",
                "extract-resource", "extract-all-resources", "designer-layout", "designer-properties",
                "patch-binary", "resolve-address", "search", "browse-api", "browse-libraries",
                "find-libraries", "find-vb-programs",
            }) options.AnonymousOperations.Add(operation);

            options.ViewGatedOperations.Add("decompile");
            options.AnonymousViews.Add("disassembly");
            options.AnonymousViews.Add("pcode");
            options.AnonymousViews.Add("designer");
            options.AnonymousViews.Add("project");
            options.PreviewViews.Add("source");
            options.PreviewViews.Add("ir");
            // Overwrites any export-project feature already set, unlike the catalogue merge, which
            // keeps existing entries.
            options.RequiredFeatures["export-project"] = "export";
            return options;
        }

        /// <summary>Binaire de bureau : tiers commun, édition « desktop+cloud ».</summary>
        public static LicenceOptions PourLeBureau(LicenceOptions options)
        {
            // Everything here is added to sets, so calling a factory again is harmless; editions
            // accumulate.
            Standard(options);
            options.AllowedEditions.Add("desktop+cloud");
            return options;
        }

        /// <summary>Service en ligne : tiers commun, éditions « online » et « desktop+cloud ».</summary>
        public static LicenceOptions PourEnLigne(LicenceOptions options)
        {
            Standard(options);
            options.AllowedEditions.Add("online");
            options.AllowedEditions.Add("desktop+cloud");
            return options;
        }
    }
}
