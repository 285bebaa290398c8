/*
 * Assembles a command line from an executable name and an ordered collection of arguments.
 * ToString renders it through a replaceable formatter delegate, while ToArray returns the raw name
 * and value strings with no quoting.
 */
using System.Collections.Generic;
using System.IO;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    public sealed class CommandLineBuilder
    {
        #region Fields
        private string                      executable;
        private readonly CommandLineArgumentCollection  arguments;
        private CommandLineArgumentFormatter formatter;
        #endregion
        #region Constructors
        public CommandLineBuilder()
            : this(string.Empty)
        {
        }
        public CommandLineBuilder(string executable)
        {
            this.executable = executable ?? string.Empty;
            this.arguments  = new CommandLineArgumentCollection();
            // The Default formatter applies until Formatter is set; assigning null restores
            // Default.
            this.formatter  = CommandLineArgumentFormatters.Default;
        }
        #endregion
        #region Properties
        public CommandLineArgumentFormatter Formatter  { get { return this.formatter;  } set { this.formatter  = value ?? CommandLineArgumentFormatters.Default; } }
        public string                       Executable { get { return this.executable; } set { this.executable = value ?? string.Empty;                            } }
        public CommandLineArgumentCollection      Arguments  { get { return this.arguments;  }                                                                          }
        #endregion
        #region Methods
        /// <summary>
        /// Flattens each argument to its name followed by its values; the name * is omitted so bare
        /// values appear alone. For -db with [x] followed by * with [y] the result is [-db, x, y].
        /// </summary>
        public string[] ToArray()
        {
            List<string> result = new List<string>();

            foreach(CommandLineArgument argument in this.arguments)
            {
                if(argument.Name != "*")
                {
                    result.Add(argument.Name);
                }

                foreach(string value in argument.Values)
                {
                    result.Add(value);
                }
            }

            return result.ToArray();
        }
        public override string ToString()
        {
            using(StringWriter writer = new StringWriter())
            {
                if(!string.IsNullOrEmpty(this.executable))
                {
                    writer.Write(this.executable);
                }

                // One state object is shared across all arguments, so a formatter that keeps
                // state, like the quote count in Default and BatchFile, continues from the
                // previous argument.
                object state = null;

                foreach(CommandLineArgument argument in this.arguments)
                {
                    // A space precedes every argument, even when no executable was written.
                    writer.Write(" ");
                    writer.Write(this.formatter(argument.Name, argument.Values, ref state));
                }

                return writer.ToString();
            }
        }
        #endregion
    }
}
