/*
 * Holds one command-line argument: a name plus an ordered list of string values. The list is
 * created lazily, so an argument without values carries a null list until Values is read, while
 * Value reads the first item without allocating. Parsers add values through Values, and formatters
 * and builders read them back.
 */
using System.Collections.Generic;
using System.Text;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    public class CommandLineArgument
    {
        #region Fields
        private readonly string name;
        /// <summary>
        /// Stays null until a constructor with values, the Value setter or the Values getter
        /// creates it, so code inside the class must check for null before reading it directly.
        /// </summary>
        private List<string> values;
        #endregion
        #region Constructors
        public CommandLineArgument(string name)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, nameof(name));

            this.name   = name;
            this.values = null;
        }
        public CommandLineArgument(string name, IEnumerable<string> values)
            : this(name)
        {
            this.values = new List<string>(values);
        }
        public CommandLineArgument(string name, params string[] values)
            : this(name)
        {
            this.values = new List<string>(values);
        }
        public CommandLineArgument(CommandLineArgumentToken token)
        {
            ArgumentHelper.AssertNotNull(token, nameof(token));

            this.name   = token.Name;
            this.values = null;
        }
        public CommandLineArgument(CommandLineArgumentToken token, params string[] values)
            : this(token)
        {
            this.values = new List<string>(values);
        }
        #endregion
        #region Properties
        public string           Name      { get { return this.name;      } }
        /// <summary>
        /// Creates the list on first read, so callers may add to it directly; reading it on a
        /// valueless argument leaves an empty list behind.
        /// </summary>
        public List<string>     Values
        {
            get
            {
                if(this.values == null)
                {
                    this.values = new List<string>();
                }

                return this.values;
            }
        }
        /// <summary>
        /// Reads only the first value, or the empty string when there is none. The setter replaces
        /// all values with the single one given, and ignores null or empty input, leaving any
        /// existing values as they were.
        /// </summary>
        public string           Value
        {
            get
            {
                return (this.values != null && this.values.Count > 0) ? this.values[0] : string.Empty;
            }
            set
            {
                if(!string.IsNullOrEmpty(value))
                {
                    this.values = new List<string>();
                    this.values.Add(value);
                }
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Returns a fresh argument with the same name and no values.
        /// </summary>
        protected internal virtual CommandLineArgument New()
        {
            return new CommandLineArgument(this.name);
        }
        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();

            // Going through Values here allocates the list if needed, so the loop below can read
            // the field directly.
            if(this.Values.Count > 0)
            {
                buffer.AppendFormat("[CommandLineArgument] Name: {0}, Values: ", this.Name);

                for(int i = 0; i < this.values.Count; i++)
                {
                    if(i > 0)
                    {
                        buffer.Append(", ");
                    }

                    buffer.AppendFormat("\"{0}\"", this.values[i]);
                }
            }
            else
            {
                buffer.AppendFormat("[CommandLineArgument] Name: {0}, No Values", this.Name);
            }

            return buffer.ToString();
        }
        #endregion
    }
}
