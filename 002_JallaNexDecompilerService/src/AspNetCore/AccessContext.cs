using System;

namespace JallaNex.Decompiler.Service.AspNetCore
{
    /// <summary>Ce que la barrière sait d'une requête : l'opération, la vue et le nœud visés, et
    /// les en-têtes de l'appelant, lus à la demande.</summary>
    public sealed class AccessContext
    {
        private readonly Func<string, string?> _header;

        /// <param name="bodyRead">Vrai quand le corps de la requête a été lu : une décompilation sans
        /// vue n'est alors servie qu'en aperçu, jamais en entier.</param>
        public AccessContext(string operation, string session, Func<string, string?> header,
                             string view = "", string nodeId = "", bool authenticated = false,
                             bool bodyRead = true)
        {
            Operation = operation ?? "";
            Session = session ?? "";
            _header = header ?? (_ => null);
            View = view ?? "";
            NodeId = nodeId ?? "";
            Authenticated = authenticated;
            BodyRead = bodyRead;
        }

        public string Operation { get; }
        public string Session { get; }
        public string View { get; }
        public string NodeId { get; }
        public bool Authenticated { get; }
        public bool BodyRead { get; }

        /// <summary>Valeur de l'en-tête nommé, ou null s'il est absent.</summary>
        public string? Header(string name) => _header(name);
    }
}
