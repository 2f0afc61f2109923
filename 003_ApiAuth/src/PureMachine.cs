using System;

namespace Api.Auth
{
    /// <summary>
    /// Regles pures de l'identifiant machine, sans acces au systeme : validation et forme
    /// normalisee (UUID "D", minuscules avec tirets).
    /// </summary>
    public static class PureMachine
    {
        public static bool EstUuidValide(string valeur)
        {
            return Guid.TryParse(valeur, out _);
        }

        public static string Normaliser(string valeur)
        {
            return Guid.TryParse(valeur, out Guid uuid) ? uuid.ToString("D") : "";
        }
    }
}
