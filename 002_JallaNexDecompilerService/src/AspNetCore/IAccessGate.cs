using System.Threading;
using System.Threading.Tasks;

namespace JallaNex.Decompiler.Service.AspNetCore
{
    /// <summary>La barrière ne parse pas le protocole : elle décide.</summary>
    public interface IAccessGate
    {
        /// <summary>Rend le verdict d'accès de la requête.</summary>
        Task<AccessVerdict> CheckAsync(AccessContext context, CancellationToken cancellationToken);
    }
}
