namespace Api.Auth
{
    /// <summary>Statut de licence simple.</summary>
    public sealed class ChargeResult
    {
        /// <summary>True si la licence autorise l'exécution de JallaNex.</summary>
        public bool Allowed { get; set; }

        /// <summary>True si la licence est illimitée.</summary>
        public bool Unmetered { get; set; }

        /// <summary>True si la clé de licence a déjà été facturée.</summary>
        public bool AlreadyBilled { get; set; }

        /// <summary>True si la licence a été révoquée côté serveur.</summary>
        public bool Withdrawn { get; set; }

        /// <summary>Activations restantes pour cette machine, null si illimité.</summary>
        public int? Remaining { get; set; }

        /// <summary>Message d'avertissement/erreur affiché à l'utilisateur.</summary>
        public string Message { get; set; } = "";

        /// <summary>
        /// Unlike the other flags, this reports that the check could not be carried out over the
        /// transport, not a server decision about the licence. Read it before trusting Allowed or
        /// Withdrawn.
        /// </summary>
        public bool TransportFailed { get; set; }
    }
}
