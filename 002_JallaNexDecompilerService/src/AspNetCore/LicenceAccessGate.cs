using System;
using System.Threading;
using System.Threading.Tasks;
using JallaNex.Decompiler.Service.Contract.Access;
using Licensing;
using LicenceTokenVerifier = Licensing.LicenceVerifier;
using LicenceVerification = Licensing.TokenResult;
using LicenceFailure = Licensing.TokenFailure;

namespace JallaNex.Decompiler.Service.AspNetCore
{
    /// <summary>
    /// Verrou de licence : vérifie localement, hors ligne, le jeton livré par le client contre les clés
    /// publiques configurées, puis l'édition, la fonction exigée et, en mode appliqué, le poste.
    /// </summary>
    public sealed class LicenceAccessGate : IAccessGate, IDisposable
    {
        /// <summary>
        /// Read on every request, so editing these options after construction changes live
        /// verdicts.
        /// </summary>
        private readonly LicenceOptions _options;
        private readonly LicenceTokenVerifier _verifier;
        /// <summary>
        /// Injected so that token expiry and anchor times can be fixed; defaults to the current UTC
        /// time.
        /// </summary>
        private readonly Func<DateTimeOffset> _horloge;

        public LicenceAccessGate(LicenceOptions options, Func<DateTimeOffset>? horloge = null)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _verifier = new LicenceTokenVerifier(_options.Product, _options.PublicKeys);
            _horloge = horloge ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>Nombre de clés publiques chargées.</summary>
        public int KeyCount => _verifier.KeyCount;

        /// <summary>Motif de refus du dernier jeton lu (diagnostic du panneau et du journal).</summary>
        public LicenceFailure LastFailure { get; private set; }

        // =====================================================================  VERDICT
        /// <summary>Lit le jeton de la requête (ou null) — sans décider.</summary>
        public LicenceVerification Read(AccessContext context) =>
            _verifier.Verify(ExtraireJeton(context), _horloge());

        /// <summary>Autorise, sert en aperçu ou refuse la requête.</summary>
        public Task<AccessVerdict> CheckAsync(AccessContext context, CancellationToken cancellationToken)
        {
            // Une opération qui exige une fonction passe toujours par la vérification du jeton.
            bool exigeFonction = _options.RequiredFeatures.ContainsKey(context.Operation);

            // Anonymous listings only count when the operation has no required feature. For
            // example, "resources" is anonymous in the standard tier, but it still needs a token
            // once the feature catalogue is applied.
            if (!exigeFonction && _options.AnonymousOperations.Contains(context.Operation))
                return Task.FromResult(AccessVerdict.Allow());

            // Only a named view can be exempted here; a request with no view is handled by the
            // next check.
            if (!exigeFonction && context.View.Length > 0 && _options.AnonymousViews.Contains(context.View))
                return Task.FromResult(AccessVerdict.Allow());

            // Forme sans vue : exemptée seulement si aucun corps n'a été lu.
            if (!exigeFonction && !context.BodyRead && context.View.Length == 0
                && _options.ViewGatedOperations.Contains(context.Operation))
                return Task.FromResult(AccessVerdict.Allow());

            // The token is read only after every exemption, so anonymous requests never reach the
            // verifier or LastFailure.
            LicenceVerification verification = Read(context);
            // Overwritten by every request that gets this far.
            LastFailure = verification.Failure;
            if (!verification.Ok)
            {
                // Jeton absent ou invalide : aperçu là où il est permis, refus ailleurs.
                if (ApercuPossible(context))
                    return Task.FromResult(AccessVerdict.AllowPreview());
                // A missing token and a bad token both give 401; edition and feature refusals give
                // 403.
                return Task.FromResult(AccessVerdict.Deny(401, "Jeton de licence absent, invalide ou expiré."));
            }
            // The edition is checked before the feature, so a wrong edition reports the edition
            // message even when the feature is also missing.
            if (_options.AllowedEditions.Count > 0 && !_options.AllowedEditions.Contains(verification.Token.Edition))
                return Task.FromResult(Refus(context, 403, "Cette licence ne couvre pas ce service."));
            if (_options.RequiredFeatures.TryGetValue(context.Operation, out string? fonction)
                && !verification.Token.HasFeature(fonction))
                return Task.FromResult(Refus(context, 403, "Cette licence ne couvre pas cette fonction."));
            // Outside Enforce, or without an anchor store, a valid licence passes with no seat
            // check.
            if (_options.Seats != SeatPolicy.Enforce || _options.Ancrage is null) return Task.FromResult(AccessVerdict.Allow());
            return VerifierPosteAsync(context, verification.Token, cancellationToken);
        }

        /// <summary>Contrôle du poste, MODE APPLIQUÉ seulement. Les éditions sans limite de postes passent ;
        /// poste invalide, licence sans identifiant ou stockage indisponible : on laisse passer — seul un
        /// autre poste ancré refuse.</summary>
        private async Task<AccessVerdict> VerifierPosteAsync(
            AccessContext context, LicenceToken jeton, CancellationToken ct)
        {
            // Editions are matched case-insensitively; enterprise and site are unlimited by
            // default.
            if (_options.UnlimitedSeatEditions.Contains(jeton.Edition ?? ""))
                return AccessVerdict.Allow();

            string poste = context.Header(Remote.RemoteOperations.DeviceHeader) ?? "";
            // A missing or malformed device header lets the request through instead of denying it.
            if (!PosteHash.IsValidHash(poste)) return AccessVerdict.Allow();
            string id = jeton.LicenceId ?? "";
            if (id.Length == 0) return AccessVerdict.Allow();

            JallaNex.Decompiler.Service.Contract.Access.Ancrage ancrage;
            // When no anchor exists, this call anchors the current device, so the first device
            // seen holds the licence.
            try { ancrage = await _options.Ancrage!.AncrerOuLireAsync(id, poste, _horloge(), ct).ConfigureAwait(false); }
            catch { return AccessVerdict.Allow(); } // stockage indisponible : l'utilisateur n'est pas puni
            // Ordinal comparison: two device values that differ only in case count as different
            // devices.
            if (ancrage.Absent || string.Equals(ancrage.Device, poste, StringComparison.Ordinal))
                return AccessVerdict.Allow();
            // The anchor date is shown in the server's local time zone as day/month/year.
            return AccessVerdict.Deny(403,
                "Cette licence est active sur un autre poste depuis le "
                + ancrage.Since.ToLocalTime().ToString("dd/MM/yyyy") + ". Vous pouvez la transférer sur ce "
                + "poste, ou ajouter un poste.",
                Contract.ErrorCodes.LicenceOnOtherDevice);
        }

        /// <summary>
        /// Edition and feature refusals still fall back to preview wherever the view allows it.
        /// </summary>
        private AccessVerdict Refus(AccessContext context, int statusCode, string motif) =>
            ApercuPossible(context) ? AccessVerdict.AllowPreview() : AccessVerdict.Deny(statusCode, motif);

        /// <summary>L'aperçu est réservé aux vues de <see cref="LicenceOptions.PreviewViews"/>, ou à la forme
        /// sans vue dont le corps a été lu pour une opération de
        /// <see cref="LicenceOptions.ViewGatedOperations"/>.</summary>
        private bool ApercuPossible(AccessContext context) =>
            context.View.Length > 0
                ? _options.PreviewViews.Contains(context.View)
                : context.BodyRead && _options.PreviewViews.Count > 0
                  && _options.ViewGatedOperations.Contains(context.Operation);

        // =====================================================================  JETON
        private string? ExtraireJeton(AccessContext context)
        {
            // Accepts a bare token or a "Bearer " prefix in any case. For example, "  bearer abc "
            // gives "abc"; whitespace alone, or the prefix with nothing after it, gives null.
            string? valeur = context.Header(_options.HeaderName);
            if (string.IsNullOrWhiteSpace(valeur)) return null;
            string brut = valeur!.Trim();
            if (brut.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                brut = brut.Substring("Bearer ".Length).Trim();
            return brut.Length > 0 ? brut : null;
        }

        /// <summary>
        /// The gate owns the verifier it built, so disposing the gate disposes the verifier.
        /// </summary>
        public void Dispose() => _verifier.Dispose();
    }
}
