/*
 * Wraps a process exit code: Success holds 0, Error holds 1, and the implicit int conversion lets
 * either stand wherever an int exit code is expected.
 */
namespace Melretro.SQLsafe.Application.CommandLine
{
    internal struct CliResult
    {
        private readonly int value;
        private CliResult(int value) { this.value = value; }

        public static implicit operator int(CliResult cr) { return cr.value; }

        internal static readonly CliResult Success = new CliResult(0);
        internal static readonly CliResult Error = new CliResult(1);
    }
}
