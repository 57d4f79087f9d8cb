using System;

namespace Omnia.Services
{
    /// <summary>Ein Fehler, den ein erneuter Versuch nicht behebt.</summary>
    public sealed class EndgueltigException : Exception
    {
        /// <summary>
        /// Thrown to mark failures that retrying will not fix.
        /// </summary>
        public EndgueltigException(string nachricht)
            : base(nachricht)
        {
        }
    }
}
