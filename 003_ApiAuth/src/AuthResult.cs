/*
 * Plain mutable data holder for an authentication outcome, with no behaviour of its own.
 */
using System;

namespace Api.Auth
{
    public sealed class AuthResult
    {
        public bool Ok { get; set; }
        public string Token { get; set; } = "";
        public DateTimeOffset ExpiresAt { get; set; }
        /// <summary>
        /// Nullable, so an absent count stays distinct from zero.
        /// </summary>
        public int? CreditsRemaining { get; set; }
        public string Message { get; set; } = "";
        public bool TransportFailed { get; set; }
    }
}
