/*
 * Supplies the delegates that turn one argument's name and values into command-line text. Default
 * writes the name followed by each value, quoting values that contain spaces or special characters
 * and escaping embedded double quotes; BatchFile runs Default with extra caret escaping switched
 * on. Tsql instead writes each argument as a parameter assignment line for a T-SQL call. The ref
 * state parameter lets a caller such as CommandLineBuilder pass one DefaultFormatterState through
 * every argument of a command line, so the count of escaped quotes carries over between arguments.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    public static class CommandLineArgumentFormatters
    {
        /// <summary>
        /// Formatting state shared across calls through the ref state argument of the delegates.
        /// </summary>
        private sealed class DefaultFormatterState
        {
            #region Fields
            public bool AdvancedEscaping;

            /// <summary>
            /// Counts every double quote escaped so far, across all values formatted with this
            /// state; an odd count decides whether special characters and backslashes get a caret.
            /// </summary>
            private int quoteCount;
            #endregion
            #region Methods
            public string FormatValue(string value)
            {
                StringBuilder buffer = new StringBuilder();
                // A value is wrapped in double quotes when it contains a space or any of these
                // characters: a b becomes "a b", while ab is left bare.
                bool quote = value.IndexOfAny(new [] {' ', '%', '^', '(', ')', '+', '-', '<', '>', '|', ':', '&'}) > -1;

                if(quote)
                {
                    buffer.Append('"');
                }

                foreach(char current in value)
                {
                    switch(current)
                    {
                        // An embedded double quote is written as \". If the character just written
                        // is a backslash, one more backslash goes in first so it is not read as
                        // escaping the quote; for example say "hi" becomes "say \"hi\"", the outer
                        // quotes added because of the space.
                        case '"':
                        {
                            if(buffer.Length > 0 && buffer[buffer.Length - 1] == '\\')
                            {
                                buffer.Append('\\');
                            }

                            quoteCount++;
                            buffer.Append('\\');

                            break;
                        }
                        case '&':
                        case '<':
                        case '>':
                        case '^':
                        case '|':
                        {
                            // With AdvancedEscaping on, these characters get a caret prefix when
                            // the value is unquoted or an odd number of escaped quotes has been
                            // seen; in a quoted value with an even count they stay bare.
                            if(this.AdvancedEscaping && (quoteCount % 2 != 0 || !quote))
                            {
                                buffer.Append('^');
                            }

                            break;
                        }
                        case '\\':
                        {
                            // Backslashes get a caret only under AdvancedEscaping while the
                            // escaped-quote count is odd.
                            if(this.AdvancedEscaping && quoteCount % 2 != 0)
                            {
                                buffer.Append('^');
                            }

                            break;
                        }
                    }

                    buffer.Append(current);
                }

                if(quote)
                {
                    buffer.Append('"');
                }

                return buffer.ToString();
            }
            #endregion
        }

        #region Fields
        public static CommandLineArgumentFormatter Default;
        public static CommandLineArgumentFormatter BatchFile;
        public static CommandLineArgumentFormatter Tsql;
        #endregion
        #region Constructors
        static CommandLineArgumentFormatters()
        {
            if(Default == null)
            {
                Default = delegate(string name, IEnumerable<string> values, ref object state)
                {
                    StringBuilder        buffer        = new StringBuilder();
                    // Reuses the state passed in when it is a DefaultFormatterState, otherwise
                    // creates one and writes it back through state so the next call shares it.
                    DefaultFormatterState formatterState = state as DefaultFormatterState ?? new DefaultFormatterState();

                    state = formatterState;

                    // The name * marks a bare value with no switch, so no name is written for it.
                    if(name != "*")
                    {
                        buffer.AppendFormat("{0}", name);
                    }

                    // Despite its name, first becomes true once a value has been written. For a
                    // named argument every value gets a leading space; for * only values after the
                    // first do, so -db with [x, y] gives -db x y and * with [x] gives x. Null
                    // values are skipped.
                    bool first = false;

                    foreach(string value in values)
                    {
                        if(value != null)
                        {
                            if(name != "*" || first)
                            {
                                buffer.Append(" ");
                            }

                            buffer.Append(formatterState.FormatValue(value));

                            first = true;
                        }
                    }

                    return buffer.ToString();
                };
            }

            if(BatchFile == null)
            {
                BatchFile = delegate(string name, IEnumerable<string> values, ref object state)
                {
                    // Switches AdvancedEscaping on in the shared state, where it stays on for
                    // later calls with the same state, and leaves the rest to Default.
                    state = (state as DefaultFormatterState ?? new DefaultFormatterState()); ((DefaultFormatterState)state).AdvancedEscaping = true;
                    return CommandLineArgumentFormatters.Default(name, values, ref state);
                };
            }

            if(Tsql == null)
            {
                // Produces lines made of a newline, a tab and @name = N'value', with single quotes
                // in values doubled. The name * yields an empty string, so bare values are
                // dropped.
                Tsql = delegate(string name, IEnumerable<string> values, ref object state)
                {
                    StringBuilder buffer = new StringBuilder();

                    if(name != "*")
                    {
                        buffer.AppendLine();
                        buffer.Append('\t');

                        // An argument matching the Move option becomes a single @withmove
                        // parameter whose values are each wrapped in double quotes and separated
                        // by spaces, so [a, b] gives @withmove = N'"a" "b"',; the Length -= 1
                        // removes the trailing space.
                        if (ArgumentHelper.AnyMatch(CliOption.Move, name))
                        {
                            buffer.Append("@withmove = N'");
                            foreach (string value in values)
                            {
                                if (value != null)
                                {
                                    var newValue = value.Replace("'", "''");
                                    buffer.AppendFormat("\"{0}\" ", newValue);

                                }
                            }
                            buffer.Length -= 1;
                            buffer.Append("',");
                            return buffer.ToString();
                        }

                        // RetryWrites and RetryReads likewise become one parameter with
                        // space-separated values, such as @retrywrites = N'3 10',.
                        if (ArgumentHelper.AnyMatch(CliOption.RetryWrites, name))
                        {
                            buffer.Append("@retrywrites = N'");
                            foreach (string value in values)
                            {
                                if (value != null)
                                {
                                    buffer.AppendFormat("{0} ", value.Replace("'", "''"));
                                }
                            }
                            buffer.Length -= 1;
                            buffer.Append("',");
                            return buffer.ToString();
                        }

                        if (ArgumentHelper.AnyMatch(CliOption.RetryReads, name))
                        {
                            buffer.Append("@retryreads = N'");
                            foreach (string value in values)
                            {
                                if (value != null)
                                {
                                    buffer.AppendFormat("{0} ", value.Replace("'", "''"));
                                }
                            }
                            buffer.Length -= 1;
                            buffer.Append("',");
                            return buffer.ToString();
                        }

                        // A leading dash is replaced by @ and the name lowercased, so -Database
                        // becomes @database; a name already starting with @ is only lowercased.
                        if(name.StartsWith("-"))
                        {
                            name = "@" + name.Substring(1).ToLower();
                            buffer.Append(name);
                        }
                        else if(name.StartsWith("@"))
                        {
                            name = name.ToLower();
                            buffer.Append(name);
                        }

                        {
                            // Each value after the first repeats the parameter name on its own
                            // line, so -db with [a, b] gives @db = N'a', and then @db = N'b',. An
                            // argument with no non-null values is written as = N'1',, so a flag
                            // becomes a parameter set to 1.
                            bool first = false;

                            foreach(string value in values)
                            {
                                if(value != null)
                                {
                                    string newValue = value.Replace("'", "''");

                                    if(first)
                                    {
                                        buffer.AppendLine();
                                        buffer.Append('\t');
                                        buffer.Append(name.ToLower());
                                    }

                                    buffer.AppendFormat(" = N'{0}',", newValue);

                                    first = true;
                                }
                            }

                            if(!first)
                            {
                                buffer.Append(" = N'1',");
                            }
                        }
                    }

                    return buffer.ToString();
                };
            }
        }
        #endregion
    }
}
