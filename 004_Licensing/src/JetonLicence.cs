/*
 * Checks compact licence tokens of the form payload "." signature, both parts in base64url.
 * LicenceVerifier loads its keys once. Verify runs the cheap length and shape checks first, then
 * checks the ECDSA signature over the ASCII text of the payload part. Only after the signature
 * verifies does TokenParser turn the decoded JSON into a LicenceToken. The product and the
 * issue/expiry window, with 60 seconds of slack, are checked last. Each outcome is a TokenResult,
 * and Base64Url supplies the codec, the hash and the claim names shared by both files.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Licensing
{
    // Jeton de licence : deux parties base64url séparées par « . » —
    // la charge utile JSON et la signature ECDSA P-256 SHA-256 de la
    // partie charge utile. Le jeton se lit et se vérifie ici même.

    // Codes d'échec d'un jeton — ordre figé.
    public enum TokenFailure
    {
        None,
        EmptyToken,     // jeton vide
        BadFormat,      // jeton trop long ou mal formé
        BadSignature,   // la signature ne vérifie avec aucune clef, ou produit inattendu
        OutOfWindow,    // exp passé (ou iat dans le futur : horloge falsifiée)
        NoKeys          // aucune clef de vérification chargée
    }

    public readonly struct TokenResult
    {
        readonly LicenceToken jeton;
        readonly TokenFailure echec;
        public LicenceToken Token { get { return jeton; } }
        public TokenFailure Failure { get { return echec; } }
        /// <summary>
        /// default(TokenResult) has Failure None, the first enum value, but a null token, so it is
        /// not Ok.
        /// </summary>
        public bool Ok { get { return echec == TokenFailure.None && jeton != null; } }
        TokenResult(LicenceToken j, TokenFailure e) { jeton = j; echec = e; }
        public static TokenResult FromToken(LicenceToken j) { return new TokenResult(j, TokenFailure.None); }
        public static TokenResult FromFailure(TokenFailure e) { return new TokenResult(null, e); }
    }

    public sealed class LicenceToken
    {
        readonly string sujet;
        readonly string produit;
        readonly string edition;
        readonly IReadOnlyList<string> fonctions;
        /// <summary>
        /// iat and exp, in Unix seconds. A claim that is missing or null is read as 0.
        /// </summary>
        readonly long emisLe;
        readonly long expireLe;
        readonly string idJeton;
        readonly string idLicence;

        public string Subject { get { return sujet; } }
        public string Product { get { return produit; } }
        public string Edition { get { return edition; } }
        public IReadOnlyList<string> Features { get { return fonctions; } }
        public long IssuedAt { get { return emisLe; } }
        public long ExpiresAt { get { return expireLe; } }
        public string TokenId { get { return idJeton; } }
        public string LicenceId { get { return idLicence; } }

        /// <summary>
        /// Null arguments become "" or an empty list, so the getters never return null.
        /// </summary>
        internal LicenceToken(string sujet, string produit, string edition,
            IReadOnlyList<string> fonctions, long emisLe, long expireLe,
            string idJeton, string idLicence = "")
        {
            this.sujet = sujet ?? "";
            this.produit = produit ?? "";
            this.edition = edition ?? "";
            this.fonctions = fonctions ?? Array.Empty<string>();
            this.emisLe = emisLe;
            this.expireLe = expireLe;
            this.idJeton = idJeton ?? "";
            this.idLicence = idLicence ?? "";
        }

        /// <summary>
        /// The comparison ignores case ordinally: for features ["Export"], HasFeature("export") is
        /// true. A null or empty name is always false.
        /// </summary>
        public bool HasFeature(string nom)
        {
            if (string.IsNullOrEmpty(nom))
            {
                return false;
            }
            for (int i = 0; i < fonctions.Count; i++)
            {
                if (string.Equals(fonctions[i], nom, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            return produit + "/" + edition + " sub=" + sujet + " exp=" + expireLe;
        }
    }

    // Analyseur de jetons. Le syntaxage de charge utile (règles strictes
    // sur les types, clefs exigées présentes, fonctions toutes du même
    // type) est l'unique code à respecter ici — il rend null pour une
    // charge utile non conforme.
    internal static class TokenParser
    {
        /// <summary>
        /// Any exception, such as invalid JSON or a bad UTF-8 sequence, ends in null, which Verify
        /// reports as BadFormat.
        /// </summary>
        public static LicenceToken ParseToken(byte[] octets)
        {
            try
            {
                using (var doc = JsonDocument.Parse(octets))
                {
                    JsonElement racine = doc.RootElement;
                    if (racine.ValueKind != JsonValueKind.Object)
                    {
                        return null;
                    }
                    string sujet, produit, edition, idJeton, idLic;
                    long emisLe, expireLe;
                    // A missing or JSON-null claim reads as "" and passes. A claim of the wrong
                    // type, such as a number for "sub", rejects the whole payload.
                    if (!Texte(racine, Base64Url.SubjectClaim, out sujet)) return null;
                    if (!Texte(racine, Base64Url.ProductClaim, out produit)) return null;
                    if (!Texte(racine, Base64Url.EditionClaim, out edition)) return null;
                    if (!Texte(racine, Base64Url.TokenIdClaim, out idJeton)) return null;
                    if (!Texte(racine, Base64Url.LicenceIdClaim, out idLic)) return null;
                    if (!Entier(racine, Base64Url.IssuedAtClaim, out emisLe)) return null;
                    if (!Entier(racine, Base64Url.ExpiresAtClaim, out expireLe)) return null;
                    // Only sub, prod and exp are enforced. ed, jti and lid may stay "", and a
                    // missing iat stays 0, which always passes the later future-issue check.
                    if (sujet.Length == 0 || produit.Length == 0 || expireLe <= 0)
                    {
                        return null; // contenu manquant ou faux : non conforme
                    }
                    var fonctions = new List<string>();
                    JsonElement fs;
                    // "feat" is optional. When present it must be an array of strings only, so a
                    // null element rejects the payload, while empty strings are dropped.
                    if (racine.TryGetProperty(Base64Url.FeaturesClaim, out fs))
                    {
                        if (fs.ValueKind != JsonValueKind.Array)
                        {
                            return null;
                        }
                        foreach (JsonElement f in fs.EnumerateArray())
                        {
                            if (f.ValueKind != JsonValueKind.String)
                            {
                                return null;
                            }
                            string v = f.GetString();
                            if (!string.IsNullOrEmpty(v))
                            {
                                fonctions.Add(v);
                            }
                        }
                    }
                    return new LicenceToken(sujet, produit, edition, fonctions,
                        emisLe, expireLe, idJeton, idLic);
                }
            }
            catch
            {
                return null; // n'est pas une charge utile acceptable
            }
        }

        /// <summary>
        /// Returns false only for a present, non-null value that is not a string. Every other case
        /// returns true, with v defaulting to "".
        /// </summary>
        static bool Texte(JsonElement e, string cle, out string v)
        {
            v = "";
            JsonElement el;
            if (!e.TryGetProperty(cle, out el))
            {
                return true; // absente = vide = servira à lever le défaut
            }
            if (el.ValueKind == JsonValueKind.Null)
            {
                return true;
            }
            if (el.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            v = el.GetString() ?? "";
            return true;
        }

        /// <summary>
        /// TryGetInt64 rejects fractions and values outside the long range, so 1.5 or 1e30 make the
        /// payload non-conforming.
        /// </summary>
        static bool Entier(JsonElement e, string cle, out long v)
        {
            v = 0;
            JsonElement el;
            if (!e.TryGetProperty(cle, out el))
            {
                return true;
            }
            if (el.ValueKind == JsonValueKind.Null)
            {
                return true;
            }
            if (el.ValueKind != JsonValueKind.Number)
            {
                return false;
            }
            return el.TryGetInt64(out v);
        }
    }

    // Vérificateur de jeton : plusieurs clefs de vérification acceptées
    // (rotation), tolérance d'horloge de 60 s sur l'expiration comme sur
    // l'émission.
    public sealed class LicenceVerifier : IDisposable
    {
        /// <summary>
        /// Measured in characters before any decoding. A longer token is BadFormat.
        /// </summary>
        public const int MaxTokenLength = 4096;
        public const int ClockSkewSeconds = 60;

        /// <summary>
        /// Owned by this instance and released in Dispose.
        /// </summary>
        readonly List<ECDsa> cles;
        readonly string produitAttendu;

        public LicenceVerifier(string produitAttendu,
            IEnumerable<string> publiques)
        {
            // A null expected product becomes "". Since the parser rejects an empty "prod", such a
            // verifier fails every signed token with BadSignature.
            this.produitAttendu = produitAttendu ?? "";
            cles = new List<ECDsa>();
            if (publiques == null)
            {
                return;
            }
            // PEM entries that fail to load are skipped silently, and KeyCount tells how many were
            // kept.
            foreach (string pem in publiques)
            {
                ECDsa c = Charger(pem);
                if (c != null)
                {
                    cles.Add(c);
                }
            }
        }

        public int KeyCount { get { return cles.Count; } }

        /// <summary>
        /// The signature is checked before the JSON is parsed, so unsigned payload bytes never
        /// reach TokenParser.
        /// </summary>
        public TokenResult Verify(string jeton, DateTimeOffset maintenant)
        {
            if (string.IsNullOrEmpty(jeton))
            {
                return TokenResult.FromFailure(TokenFailure.EmptyToken);
            }
            if (jeton.Length > MaxTokenLength)
            {
                return TokenResult.FromFailure(TokenFailure.BadFormat);
            }
            // NoKeys is reported only after the empty and length checks, and also after Dispose
            // has emptied the list.
            if (cles.Count == 0)
            {
                return TokenResult.FromFailure(TokenFailure.NoKeys);
            }
            int p = jeton.IndexOf('.');
            // Exactly one dot, neither first nor last. "a.b.c", ".b" and "a." all give BadFormat.
            if (p <= 0 || p == jeton.Length - 1 || jeton.IndexOf('.', p + 1) >= 0)
            {
                return TokenResult.FromFailure(TokenFailure.BadFormat);
            }
            string partieEnTete = jeton.Substring(0, p);
            // Decoding both parts first means any character outside base64url makes the token
            // BadFormat before the signature is checked.
            byte[] charge = Base64Url.FromBase64Url(partieEnTete);
            byte[] sig = Base64Url.FromBase64Url(jeton.Substring(p + 1));
            if (charge == null || sig == null)
            {
                return TokenResult.FromFailure(TokenFailure.BadFormat);
            }
            // The signature covers the encoded text, not the decoded JSON. Since that text has
            // already decoded as base64, its characters are all ASCII and the conversion loses
            // nothing.
            byte[] octets = Base64Url.ToAsciiBytes(partieEnTete);
            bool ok = false;
            // An exception from one key counts as a failure for that key only. The loop stops at
            // the first key that verifies.
            for (int i = 0; i < cles.Count && !ok; i++)
            {
                try
                {
                    ok = cles[i].VerifyData(octets, sig, Base64Url.Hash);
                }
                catch
                {
                    // jeton mal formé pour une clef : on essaie les suivantes
                }
            }
            if (!ok)
            {
                return TokenResult.FromFailure(TokenFailure.BadSignature);
            }
            LicenceToken j = TokenParser.ParseToken(charge);
            if (j == null)
            {
                return TokenResult.FromFailure(TokenFailure.BadFormat);
            }
            // Ordinal and case-sensitive. A correctly signed token for another product is reported
            // as BadSignature.
            if (!string.Equals(j.Product, produitAttendu, StringComparison.Ordinal))
            {
                return TokenResult.FromFailure(TokenFailure.BadSignature);
            }
            long maintenantSecs = maintenant.ToUnixTimeSeconds();
            // With now = 1000, exp = 941 still passes because 941 > 940, but exp = 940 fails.
            if (j.ExpiresAt <= maintenantSecs - ClockSkewSeconds)
            {
                return TokenResult.FromFailure(TokenFailure.OutOfWindow);
            }
            // With now = 1000, iat = 1060 passes and iat = 1061 fails.
            if (j.IssuedAt > maintenantSecs + ClockSkewSeconds)
            {
                return TokenResult.FromFailure(TokenFailure.OutOfWindow);
            }
            return TokenResult.FromToken(j);
        }

        /// <summary>
        /// Clearing the list makes KeyCount 0 and makes any later Verify return NoKeys.
        /// </summary>
        public void Dispose()
        {
            foreach (ECDsa c in cles)
            {
                c.Dispose();
            }
            cles.Clear();
        }

        static ECDsa Charger(string pem)
        {
            return PublicKeys.LoadPublicKey(pem);
        }
    }

    // Signature : ECDSA P-256 SHA-256 sur les octets ASCII de la partie
    // charge utile. Encodage base64url du jeton : alphabet url-safe,
    // remplissage absent.
    public static class Base64Url
    {
        // « . » sépare les deux parties du jeton.
        public const char Separator = '.';

        // clefs JSON de la charge utile
        public const string SubjectClaim = "sub", ProductClaim = "prod", EditionClaim = "ed",
            IssuedAtClaim = "iat", ExpiresAtClaim = "exp", TokenIdClaim = "jti", LicenceIdClaim = "lid",
            FeaturesClaim = "feat";

        public static HashAlgorithmName Hash { get { return HashAlgorithmName.SHA256; } }

        public static string ToBase64Url(byte[] octets)
        {
            return Convert.ToBase64String(octets)
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Null or empty input, any "=" and any CR or LF give null. Missing padding is restored
        /// from the length modulo 4.
        /// </summary>
        public static byte[] FromBase64Url(string txt)
        {
            if (string.IsNullOrEmpty(txt))
            {
                return null;
            }
            var sb = new StringBuilder(txt.Length + 3);
            foreach (char ch in txt)
            {
                if (ch == '-')
                {
                    sb.Append('+');
                }
                else if (ch == '_')
                {
                    sb.Append('/');
                }
                else if (ch == '=' || ch == '\n' || ch == '\r')
                {
                    return null;
                }
                else
                {
                    sb.Append(ch);
                }
            }
            // Base-64 text has a length that is a multiple of 4. "QQ" (remainder 2) becomes
            // "QQ==", and "QUI" (remainder 3) becomes "QUI=". A remainder of 1 can never be valid,
            // so it gives null.
            int reste = sb.Length % 4;
            if (reste == 2)
            {
                sb.Append("==");
            }
            else if (reste == 3)
            {
                sb.Append('=');
            }
            else if (reste != 0)
            {
                return null;
            }
            try
            {
                // Characters outside the base-64 alphabet make Convert throw, which is mapped to
                // null.
                return Convert.FromBase64String(sb.ToString());
            }
            catch
            {
                return null;
            }
        }

        public static byte[] ToAsciiBytes(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }
    }
}
