namespace JallaNex.Decompiler.Service.AspNetCore
{
    /// <summary>Verdict de la barrière : autorisé, autorisé en aperçu, ou refusé avec un statut
    /// HTTP, un motif et un code de refus.</summary>
    public sealed class AccessVerdict
    {
        private AccessVerdict(bool allowed, int statusCode, string reason, string restriction, string code)
        {
            Allowed = allowed;
            StatusCode = statusCode;
            Reason = reason ?? "";
            Restriction = restriction;
            Code = code ?? "";
        }

        public bool Allowed { get; }
        public int StatusCode { get; }
        public string Reason { get; }
        /// <summary>Restriction appliquée à un accès autorisé (<see cref="Restrictions"/>), vide sinon.</summary>
        public string Restriction { get; }
        /// <summary>Code de refus transmis au client (<c>X-Decompiler-Deny</c>), vide par défaut.</summary>
        public string Code { get; }

        public static AccessVerdict Allow() => new AccessVerdict(true, 200, "", "", "");

        public static AccessVerdict AllowPreview() => new AccessVerdict(true, 200, "", Restrictions.Preview, "");

        public static AccessVerdict Deny(int statusCode, string reason, string code = "")
            => new AccessVerdict(false, statusCode, reason, "", code);
    }
}
