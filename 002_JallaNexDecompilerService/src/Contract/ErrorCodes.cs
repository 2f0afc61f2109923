namespace JallaNex.Decompiler.Service.Contract
{
    /// <summary>
    /// Codes d'erreur du contrat.
    /// </summary>
    public static class ErrorCodes
    {
        /// <summary>Aucune erreur.</summary>
        public const string None = "";
        /// <summary>
        /// Snake_case wire values; a client matches on these strings, so changing one breaks
        /// existing clients.
        /// </summary>
        public const string NotFound = "not_found";
        public const string InvalidRequest = "invalid_request";
        public const string UnsupportedDocument = "unsupported_document";
        public const string Unsupported = "unsupported";

        /// <summary>Le service n'a pas pu ouvrir le fichier.</summary>
        public const string OpenFailed = "open_failed";

        /// <summary>Chemin hors des emplacements autorisés.</summary>
        public const string PathNotAllowed = "path_not_allowed";

        /// <summary>Échec du transport vers le service.</summary>
        public const string TransportFailed = "transport_failed";

        /// <summary>Jeton absent, invalide ou expiré.</summary>
        public const string LicenceRequired = "licence_required";
        /// <summary>
        /// The licence gate sends this code with a 403 when another device holds the licence
        /// anchor; the refusal message offers a transfer.
        /// </summary>
        public const string LicenceOnOtherDevice = "licence_on_other_device";

        /// <summary>Le décompilateur n'a pas abouti.</summary>
        public const string DecompileFailed = "decompile_failed";
        public const string InvalidName = "invalid_name";
        public const string NameConflict = "name_conflict";
        public const string NotRenameable = "not_renameable";

        public const string SignaturePresent = "signature_present";
        /// <summary>
        /// Spelled with a single l; comparing through the constant avoids mixing it up with
        /// "cancelled".
        /// </summary>
        public const string Canceled = "canceled";

        /// <summary>Patch binaire refusé.</summary>
        public const string PatchRefused = "patch_refused";
    }
}
