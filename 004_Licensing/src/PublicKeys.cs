using System;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
    // Charge une clé publique P-256 / ECC depuis son PEM
    // (format « PUBLIC KEY » SPKI et binaire EC brut). Nous
    // décodons le DER SPKI nous-mêmes. Rend nul si la matière ne se
    // reconnaît pas : jamais d'exception jetée (le site appelant
    // tranche par refus).
    public static class PublicKeys
    {
        // Préfixe DER d'une SPKI P-256 :
        // SEQUENCE { SEQUENCE { OID id-ecPublicKey (1.2.840.10045.2.1),
        // OID P-256 (1.2.840.10045.3.1.7) }, BIT STRING { point } }
        static readonly byte[] SpkiP256 =
        {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D,
            0x02, 0x01, 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01,
            0x07, 0x03, 0x42, 0x00
        };

        /// <summary>
        /// The input may be PEM-armoured SPKI, bare base-64 SPKI, or a bare base-64 65-byte
        /// uncompressed point.
        /// </summary>
        public static ECDsa LoadPublicKey(string pem)
        {
            if (string.IsNullOrWhiteSpace(pem))
            {
                return null;
            }
            try
            {
                string contenu = pem;
                if (contenu.IndexOf("-----BEGIN", StringComparison.Ordinal) >= 0)
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (string l in contenu.Split('\n'))
                    {
                        // garde les lignes purement base64 (aucune marque
                        // PEM) — les lignes « -----...------- » portent
                        // des tirets et ne sont jamais du base64
                        if (l.IndexOf("-----", StringComparison.Ordinal) >= 0)
                        {
                            continue;
                        }
                        sb.Append(l.Trim());
                    }
                    contenu = sb.ToString();
                }
                byte[] o = Convert.FromBase64String(
                    contenu.Replace(" ", "").Replace("\r", "").Replace("\n", ""));

                int deb;
                // An SPKI is 26 prefix bytes plus 65 point bytes, so 91 in all. It is accepted
                // only if every prefix byte matches.
                if (o.Length == SpkiP256.Length + 65)
                {
                    for (int i = 0; i < SpkiP256.Length; i++)
                    {
                        if (o[i] != SpkiP256[i])
                        {
                            return null;
                        }
                    }
                    deb = SpkiP256.Length;
                }
                else if (o.Length == 65)
                {
                    deb = 0;
                }
                else
                {
                    return null;
                }
                // 0x04 marks an uncompressed point. Compressed forms (0x02/0x03) are refused.
                if (o[deb] != 0x04)
                {
                    return null;
                }
                var x = new byte[32];
                var y = new byte[32];
                // After the marker byte come X (bytes 1 to 32) and then Y (bytes 33 to 64).
                Array.Copy(o, deb + 1, x, 0, 32);
                Array.Copy(o, deb + 33, y, 0, 32);
                // A point that is not on the curve makes Create throw, and the catch below turns
                // that into null.
                return ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = x, Y = y }
                });
            }
            catch
            {
                return null;
            }
        }
    }
}
