/*
 * Reads a signed licence text and returns either its fields or a failure code. The input is
 * size-checked, line endings are normalised, the header line is matched, and the first "sig:" line
 * is located. Every line before that line is checked against the base-64 signature with each
 * usable public key, in order. Only after a key verifies are the "key: value" lines parsed. Five
 * keys must be present with non-empty values, and every other key is kept aside. Signature
 * failures are therefore reported before any field error.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
    // Le fichier de licence, sous une forme de texte
    // solide : une ligne d'en-tête « JallaNex-Licence/1 », des champs
    // « clef: valeur », et une ligne « sig: » base-64 de la signature
    // ECDSA P-256 SHA-256 des lignes qui la précèdent. Les clefs inconnues
    // sont conservées dans UnknownFields.
    public sealed class LicenceData
    {
        /// <summary>
        /// Compared with the first line after trimming, so trailing spaces on the header line are
        /// accepted.
        /// </summary>
        public const string Header = "JallaNex-Licence/1";
        /// <summary>
        /// Counted in UTF-16 characters of the raw input before any splitting. An oversized input
        /// is reported as EmptyInput, not as a separate code.
        /// </summary>
        public const int MaxLength = 8192;

        public string LicenceId { get; }
        public string Product { get; }
        public string Edition { get; }
        public string ServiceUrl { get; }
        public string RenewalSecret { get; }

        /// <summary>
        /// Every signed field whose key is not one of the five required keys. It is an empty list,
        /// never null, when there are none.
        /// </summary>
        public IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> UnknownFields { get; }

        internal LicenceData(string licenceId, string product, string edition,
            string serviceUrl, string renewalSecret,
            IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> inconnus)
        {
            LicenceId = licenceId;
            Product = product;
            Edition = edition;
            ServiceUrl = serviceUrl;
            RenewalSecret = renewalSecret;
            // A null list becomes an empty array, so callers can enumerate it without a null
            // check.
            UnknownFields = inconnus ?? Array.Empty<System.Collections.Generic.KeyValuePair<string, string>>();
        }

        public override string ToString()
        {
            return Product + "/" + Edition + " " + LicenceId;
        }
    }

    // Codes d'échec de la lecture d'un fichier de licence — ordre figé.
    public enum LicenceFailure
    {
        None,
        EmptyInput,    // contenu vide ou trop long
        BadHeader,     // ligne d'en-tête absente ou inattendue
        Malformed,     // ligne de signature ou champs mal formés
        BadSignature,  // la signature ne vérifie avec aucune clef
        NoKeys         // aucune clef publique utilisable
    }

    public readonly struct LicenceResult
    {
        readonly LicenceData fichier;
        readonly LicenceFailure echec;
        public LicenceData File { get { return fichier; } }
        public LicenceFailure Failure { get { return echec; } }
        /// <summary>
        /// Needs both conditions, so default(LicenceResult) is not Ok even though its failure is
        /// None, the first enum value, because its file is null.
        /// </summary>
        public bool Ok { get { return echec == LicenceFailure.None && fichier != null; } }
        LicenceResult(LicenceData f, LicenceFailure e) { fichier = f; echec = e; }
        public static LicenceResult FromFile(LicenceData f) { return new LicenceResult(f, LicenceFailure.None); }
        public static LicenceResult FromFailure(LicenceFailure e) { return new LicenceResult(null, e); }
    }

    public static class LicenceParser
    {
        /// <summary>
        /// Keys are compared ordinally and are case-sensitive, so "Lid" does not satisfy "lid" and
        /// is stored as an unknown field instead.
        /// </summary>
        static readonly string[] Requis = { "lid", "prod", "ed", "svc", "sec" };

        // publiques : clefs de vérification de confiance dans le logiciel
        // — en premier, signature obligatoire.
        public static LicenceResult ParseLicence(string contenu,
            System.Collections.Generic.IEnumerable<string> publiques)
        {
            if (string.IsNullOrWhiteSpace(contenu))
            {
                return LicenceResult.FromFailure(LicenceFailure.EmptyInput);
            }
            if (contenu.Length > LicenceData.MaxLength)
            {
                return LicenceResult.FromFailure(LicenceFailure.EmptyInput);
            }

            // CRLF is replaced before lone CR. For "a\r\nb" this gives "a\nb", or two lines; doing
            // it the other way round would give "a\n\nb" with an extra empty line.
            string[] lignes = contenu.Replace("\r\n", "\n").Replace('\r', '\n')
                .Split('\n');
            if (lignes.Length < 2 || lignes[0].Trim() != LicenceData.Header)
            {
                return LicenceResult.FromFailure(LicenceFailure.BadHeader);
            }
            int ligneSig = -1;
            // The first line that starts exactly with "sig:" (ordinal, no leading space) ends the
            // signed region. Lines after it are ignored and are never parsed or signed.
            for (int i = 0; i < lignes.Length; i++)
            {
                if (lignes[i].StartsWith("sig:", System.StringComparison.Ordinal))
                {
                    ligneSig = i;
                    break;
                }
            }
            if (ligneSig < 0)
            {
                return LicenceResult.FromFailure(LicenceFailure.Malformed);
            }

            // The signed text is the header plus the field lines, joined with "\n". A file saved
            // with CRLF therefore still verifies, but spaces inside a line are part of the signed
            // bytes.
            string octets = string.Join("\n", lignes, 0, ligneSig);
            // Substring(4) removes "sig:", and the rest is trimmed before decoding. Invalid
            // base-64 gives Malformed.
            byte[] sig = Depuisbase64(lignes[ligneSig].Substring(4).Trim());
            if (sig == null)
            {
                return LicenceResult.FromFailure(LicenceFailure.Malformed);
            }

            // Only keys that load are counted. If every entry is unreadable the result is NoKeys,
            // not BadSignature.
            int cles = 0;
            bool trouvee = false;
            // Keys are tried in the given order, and the loop stops at the first one that
            // verifies. The using block disposes each loaded key on continue and on break as well.
            foreach (string pemCle in publiques ?? Array.Empty<string>())
            {
                using (var cle = PublicKeys.LoadPublicKey(pemCle))
                {
                    if (cle == null)
                    {
                        continue;
                    }
                    cles++;
                    try
                    {
                        // The signed text is encoded as UTF-8 and checked with Base64Url.Hash,
                        // which is SHA-256, the same hash the token verifier uses.
                        if (cle.VerifyData(Encoding.UTF8.GetBytes(octets), sig,
                            Base64Url.Hash))
                        {
                            trouvee = true;
                            break;
                        }
                    }
                    catch
                    {
                        // signature mal formée pour cette clef :
                        // on essaie les suivantes
                    }
                }
            }
            // NoKeys is tested before BadSignature, so a file with no usable key is never reported
            // as badly signed.
            if (cles == 0)
            {
                return LicenceResult.FromFailure(LicenceFailure.NoKeys);
            }
            if (!trouvee)
            {
                return LicenceResult.FromFailure(LicenceFailure.BadSignature);
            }

            var va = new Dictionary<string, string>(StringComparer.Ordinal);
            var inconnus = new List<System.Collections.Generic.KeyValuePair<string, string>>();
            // Only lines strictly between the header and the signature line are read. An empty
            // line is skipped, but a line of only spaces has no colon and gives Malformed.
            for (int i = 1; i < ligneSig; i++)
            {
                string ligne = lignes[i];
                if (ligne.Length == 0)
                {
                    continue;
                }
                int p = ligne.IndexOf(':');
                // The split is at the first colon, so values may hold colons: "a: b:c" gives key
                // "a" and value "b:c". A missing colon or a colon in first position is Malformed.
                if (p <= 0)
                {
                    return LicenceResult.FromFailure(LicenceFailure.Malformed);
                }
                string clef = ligne.Substring(0, p).Trim();
                string val = ligne.Substring(p + 1).Trim();
                // Catches keys made only of spaces, such as "  : x", which are empty after
                // trimming.
                if (clef.Length == 0)
                {
                    return LicenceResult.FromFailure(LicenceFailure.Malformed);
                }
                // A repeated key is rejected rather than letting the last value win.
                if (va.ContainsKey(clef))
                {
                    return LicenceResult.FromFailure(LicenceFailure.Malformed);
                }
                va[clef] = val;
            }
            foreach (string req in Requis)
            {
                string v;
                // A key that is present but has an empty value after trimming fails like a missing
                // one.
                if (!va.TryGetValue(req, out v) || v.Length == 0)
                {
                    return LicenceResult.FromFailure(LicenceFailure.Malformed);
                }
            }
            // clefs inconnues conservées (traçabilité)
            foreach (System.Collections.Generic.KeyValuePair<string, string> kv in va)
            {
                bool connue = false;
                foreach (string req in Requis)
                {
                    if (req == kv.Key)
                    {
                        connue = true;
                        break;
                    }
                }
                if (!connue)
                {
                    inconnus.Add(kv);
                }
            }
            // Indexing cannot throw here, because the loop above proved that all five keys exist.
            return LicenceResult.FromFile(new LicenceData(
                va["lid"], va["prod"], va["ed"],
                va["svc"], va["sec"], inconnus));
        }

        /// <summary>
        /// Invalid base-64 returns null instead of throwing, so the caller can map it to Malformed.
        /// </summary>
        static byte[] Depuisbase64(string s)
        {
            try
            {
                return System.Convert.FromBase64String(s);
            }
            catch
            {
                return null;
            }
        }
    }
}
