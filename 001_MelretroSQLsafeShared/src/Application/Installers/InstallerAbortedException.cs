/*
 * Exception that carries a message plus a Complete flag, both fixed when it is constructed and
 * exposed read-only.
 */
using System;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    public sealed class InstallerAbortedException : Exception
    {
        readonly bool complete;

        public InstallerAbortedException( string message, bool complete )
            : base( message )
        {
            this.complete = complete;
        }

        public bool Complete { get { return complete; } }
    }
}
