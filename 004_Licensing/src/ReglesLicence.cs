/*
 * Domain-separated fingerprints for a workstation, plus fixed names for deployment modes and token
 * features. ComputeHash hashes the prefix, a newline and the fingerprint as UTF-8 with SHA-256,
 * and writes the result as lowercase hex. IsValidHash accepts exactly that shape: 64 characters
 * from 0–9 and a–f.
 */
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
    // Empreinte de poste : SHA-256 en hexadécimal minuscule, calculé sur
    // l'empreinte précédée d'un préfixe de domaine.
    public static class PosteHash
    {
        /// <summary>
        /// 32 SHA-256 bytes, two hex digits each.
        /// </summary>
        public const int HashLength = 64; // hexa minuscules, SHA-256
        public const string HashPrefix = "JallaNex/poste/v1";

        public static bool IsValidHash(string h)
        {
            if (h == null || h.Length != HashLength)
            {
                return false;
            }
            foreach (char ch in h)
            {
                // Uppercase hex is rejected, so "AB…" fails even though ComputeHash output always
                // passes.
                if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }

        // hachage séparé par domaine de l'empreinte du poste
        public static string ComputeHash(string empreinte)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Concatenating a null string treats it as empty, so null and "" produce the same
                // hash.
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    HashPrefix + "\n" + empreinte));
                var sb = new StringBuilder(HashLength);
                foreach (byte by in b)
                {
                    // "x2" gives two zero-padded lowercase digits per byte, so 0x0A becomes "0a",
                    // which keeps the length at 64.
                    sb.Append(by.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }

    // modes de déploiement
    public static class Deployment
    {
        public const string Online = "online";
        public const string DesktopCloud = "desktop+cloud";
    }

    // fonctions inscrites au jeton
    public static class Capabilities
    {
        public const string Export = "export";
        public const string Patch = "patch";
        public const string Resources = "resources";
        public const string Structures = "structures";
        public const string CodeRecovery = "deobfuscation";
    }
}
