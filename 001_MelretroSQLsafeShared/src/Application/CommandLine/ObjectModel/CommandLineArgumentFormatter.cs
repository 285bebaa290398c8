/*
 * Formats a named argument and its values as a string, with by-ref state the callee may replace.
 */
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    public delegate string CommandLineArgumentFormatter(string name, IEnumerable<string> values, ref object state);
}
