using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Api.Auth
{
    /// <summary>
    /// Fournit l'identifiant machine (UUID) a envoyer au serveur de licence :
    /// l'UUID materiel (SMBIOS via GetSystemFirmwareTable) en priorite, sinon
    /// l'UUID persistant (poste.txt).
    /// </summary>
    public static class MachineIdentity
    {
        private static readonly object Verrou = new object();

        /// <summary>
        /// Null means not yet computed. An empty string means computed with no identifier found,
        /// and that empty result is also memoised.
        /// </summary>
        private static string resultatMemoire;
        private static string sourceMemoire = "";

        /// <summary>
        /// Source renvoyee par le dernier appel a <see cref="GetMachineId"/> :
        /// "smbios" si l'UUID materiel a ete obtenu, "fichier" si le poste.txt a servi
        /// en repli, chaine vide si l'identifiant est absent.
        /// </summary>
        public static string Source
        {
            get { lock (Verrou) return sourceMemoire; }
        }

        private const string NomFichierDefaut = "poste.txt";

        /// <summary>
        /// Calcul l'empreinte de la machine courante. Priorite : UUID SMBIOS
        /// en premier, puis UUID persistant (lu s'il est valide, cree sinon),
        /// puis chaine vide. <see cref="Source"/> permet de
        /// savoir d'ou vient l'UUID renvoye. Le resultat est memoise
        /// pour la duree du processus.
        /// </summary>
        public static string GetMachineId(string repertoire)
        {
            lock (Verrou)
            {
                // Once set, the result is returned for the rest of the process. The repertoire
                // passed on later calls is then ignored, even if the first call returned an empty
                // string.
                if (resultatMemoire != null)
                {
                    return resultatMemoire;
                }

                string uuidBrut = null;
                string source = "";

                try
                {
                    uuidBrut = UuidSmbios();
                    if (uuidBrut != null)
                    {
                        source = "smbios";
                    }
                }
                catch
                {
                    // Lecture SMBIOS impossible (OS non supporte, P/Invoke refuse) : on bascule sur le fichier.
                }

                // The file fallback runs only when SMBIOS gave nothing, including when the SMBIOS
                // read threw.
                if (uuidBrut == null)
                {
                    try
                    {
                        uuidBrut = ObtenirOuCreerUuidPersistant(repertoire);
                        if (uuidBrut != null)
                        {
                            source = "fichier";
                        }
                    }
                    catch
                    {
                    }
                }

                // Source and the result are assigned together under the lock, so Source always
                // matches the memoised identifier.
                sourceMemoire = source;
                // Normalisation applies only to a found UUID; the empty fallback is stored as is.
                resultatMemoire = uuidBrut == null ? "" : NormalizeId(uuidBrut);
                return resultatMemoire;
            }
        }

        /// <summary>
        /// Predicat public : <paramref name="valeur"/> est-elle un UUID
        /// valide ?
        /// </summary>
        public static bool ValidateId(string valeur)
        {
            return PureMachine.EstUuidValide(valeur);
        }

        /// <summary>
        /// Normalise une entree en chaine UUID.
        /// </summary>
        public static string NormalizeId(string valeur)
        {
            return PureMachine.Normaliser(valeur);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(
            uint FirmwareTableProviderSignature,
            uint FirmwareTableId,
            [Out] byte[] pFirmwareTableBuffer,
            uint BufferSize);

        private const uint SignatureRomDemande = 0x52534D42U;

        private static string UuidSmbios()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return null;
            }

            // A call with a null buffer and size 0 returns the required buffer size.
            uint taille = GetSystemFirmwareTable(SignatureRomDemande, 0, null, 0);
            // This caps the allocation at 4 MiB (4194304 bytes), whatever size the firmware
            // reports.
            if (taille == 0 || taille > 4194304U)
            {
                // Taille invalide ou objectivement absurde.
                return null;
            }

            var buffer = new byte[(int)taille];
            if (GetSystemFirmwareTable(SignatureRomDemande, 0, buffer, taille) == 0)
            {
                return null;
            }

            // Twelve bytes is the 8-byte header plus one 4-byte structure header, the minimum for
            // the loop to read anything.
            if (buffer.Length < 12)
            {
                return null;
            }

            int lengthTable = buffer.Length;
            // Le passage des structures commence apres l'en-tete RawSMBIOSData (8 octets).
            int offset = 8;
            while (offset + 4 <= lengthTable)
            {
                byte type = buffer[offset];
                byte length = buffer[offset + 1];

                if (length < 4)
                {
                    // Structure invalide : evite une boucle infinie sur section tronquee.
                    return null;
                }

                // Type 127 is the SMBIOS end-of-table marker, so no System Information structure
                // follows.
                if (type == 127)
                {
                    return null;
                }

                // Type 1 is System Information. Its UUID sits at offsets 8 to 23 of the formatted
                // area, hence length of at least 24 (8 + 16).
                if (type == 1 && offset + length <= lengthTable && length >= 24)
                {
                    var guidBytes = new byte[16];
                    Array.Copy(buffer, offset + 8, guidBytes, 0, 16);

                    bool toutZero = true;
                    bool tousFF = true;
                    foreach (byte octet in guidBytes)
                    {
                        if (octet != 0)
                        {
                            toutZero = false;
                        }

                        if (octet != 0xFF)
                        {
                            tousFF = false;
                        }
                    }

                    // SMBIOS uses all-zero and all-0xFF UUIDs to mean the value is absent or not
                    // set, so these cannot identify a machine.
                    if (toutZero || tousFF)
                    {
                        return null;
                    }

                    // Guid(byte[]) reads the first three fields little-endian, as SMBIOS stores
                    // them, so the "D" text matches the firmware UUID.
                    var guid = new Guid(guidBytes);
                    return guid.ToString("D");
                }

                // Avancement vers la structure suivante : saute la zone formatee, les chaines et le double zero final.
                offset += length;
                // The string section after the formatted area ends at the first pair of zero
                // bytes. If no pair is found, offset runs past the end and the outer loop stops.
                while (offset + 1 < lengthTable && (buffer[offset] != 0 || buffer[offset + 1] != 0))
                {
                    offset++;
                }

                offset += 2;
            }

            return null;
        }

        private static string ObtenirOuCreerUuidPersistant(string repertoire)
        {
            // Without a directory there is no fallback, and the caller ends with an empty
            // identifier.
            if (string.IsNullOrEmpty(repertoire))
            {
                return null;
            }

            string chemin = Path.Combine(repertoire, NomFichierDefaut);
            if (File.Exists(chemin))
            {
                string contenu = File.ReadAllText(chemin).Trim();
                // Guid.Empty is treated like unreadable content and triggers regeneration.
                if (Guid.TryParse(contenu, out Guid existant) && existant != Guid.Empty)
                {
                    return existant.ToString("D");
                }

                // poste.txt invalide : on le regenere (remplacement ci-dessous).
            }

            // Premier demarrage (ou fichier corrompu) : nouvelle identite machine.
            Directory.CreateDirectory(repertoire);
            string fraiche = Guid.NewGuid().ToString("D");

            // The new UUID is written to a side file first, so chemin never holds a partially
            // written value.
            string tampon = chemin + ".tmp";
            File.WriteAllText(tampon, fraiche);
            if (File.Exists(chemin))
            {
                // File.Move ne remplace pas une destination existante : on supprime puis on deplace.
                File.Delete(chemin);
            }

            File.Move(tampon, chemin);
            return fraiche;
        }
    }
}
