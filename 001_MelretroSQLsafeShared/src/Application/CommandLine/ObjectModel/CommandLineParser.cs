/*
 * Parses command-line arguments against a set of defined tokens and validates the result. Tokens
 * are kept in a collection keyed by name, compared with the current culture either
 * case-sensitively or not as chosen at construction. Parse splits a string with Split when needed,
 * then walks the arguments, opening a new argument at each defined name and filling its values up
 * to the token's maximum size; leftover values become arguments named *, and undefined switch-like
 * arguments become errors unless IgnoreInvalidArguments is set. Validate then checks occurrence
 * and value counts, and all messages are returned together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    [Serializable]
    public sealed class CommandLineParser
    {
        #region Nested Types
        /// <summary>
        /// Keys each token by its Name, so defining a name again can replace the earlier token.
        /// </summary>
        [Serializable]
        private sealed class CommandLineArgumentTokenCollection : KeyedCollection<string, CommandLineArgumentToken>
        {
            #region Constructors
            public CommandLineArgumentTokenCollection(IEqualityComparer<string> comparer)
                : base(comparer)
            {
            }
            #endregion
            #region Methods
            protected override string GetKeyForItem(CommandLineArgumentToken item)
            {
                return item.Name;
            }
            #endregion
        }
        #endregion
        #region Fields
        /// <summary>
        /// Character that marks a switch; arguments starting with it are treated as switches.
        /// </summary>
        private readonly char                                 switchChar;
        private readonly bool                                 caseSensitive;
        private readonly CommandLineParser.CommandLineArgumentTokenCollection argumentTokens;
        /// <summary>
        /// When true, undefined arguments starting with the switch character are accepted with
        /// unlimited values and occurrences instead of producing errors.
        /// </summary>
        private          bool                                 ignoreInvalidArguments;
        #endregion
        #region Constructors
        public CommandLineParser(char switchChar, bool caseSensitive)
        {
            this.switchChar    = switchChar;
            this.caseSensitive = caseSensitive;

            if(this.caseSensitive)
            {
                this.argumentTokens = new CommandLineArgumentTokenCollection(StringComparer.CurrentCulture);
            }
            else
            {
                this.argumentTokens = new CommandLineArgumentTokenCollection(StringComparer.CurrentCultureIgnoreCase);
            }
        }
        public CommandLineParser(char switchChar, bool caseSensitive, params CommandLineParser[] parsers)
            : this(switchChar, caseSensitive)
        {
            if(parsers != null)
            {
                foreach(CommandLineParser parser in parsers)
                {
                    this.Define(parser);
                }
            }
        }
        /// <summary>
        /// Forwards with the parameter order swapped; tokens are defined first, then each parser's
        /// tokens, so a parser's token replaces an earlier one of the same name.
        /// </summary>
        public CommandLineParser(char switchChar, bool caseSensitive, CommandLineParser[] parsers, CommandLineArgumentToken[] arguments)
            : this(switchChar, caseSensitive, arguments, parsers)
        {
        }
        public CommandLineParser(char switchChar, bool caseSensitive, CommandLineArgumentToken[] arguments, params CommandLineParser[] parsers)
            : this(switchChar, caseSensitive, arguments)
        {
            if(parsers != null)
            {
                foreach(CommandLineParser parser in parsers)
                {
                    this.Define(parser);
                }
            }
        }
        public CommandLineParser(char switchChar, bool caseSensitive, params CommandLineArgumentToken[] arguments)
            : this(switchChar, caseSensitive)
        {
            if(arguments != null)
            {
                foreach(CommandLineArgumentToken argument in arguments)
                {
                    this.Define(argument);
                }
            }
        }
        #endregion
        #region Properties
        public char SwitchCharacter
        {
            get
            {
                return this.switchChar;
            }
        }
        public bool IsCaseSensitive
        {
            get
            {
                return this.caseSensitive;
            }
        }
        public bool IgnoreInvalidArguments
        {
            get
            {
                return this.ignoreInvalidArguments;
            }
            set
            {
                this.ignoreInvalidArguments = value;
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Removing first makes each Define replace an existing token of the same name instead of
        /// failing on a duplicate key; KeyedCollection.Remove just returns false for an absent
        /// name.
        /// </summary>
        public void Define(string name, int minSize, int maxSize, int minOccurance, int maxOccurance)
        {
            this.argumentTokens.Remove(name);
            this.argumentTokens.Add(new CommandLineArgumentToken(name, minSize, maxSize, minOccurance, maxOccurance));
        }
        public void Define(string name, int size, int minOccurance, int maxOccurance)
        {
            this.argumentTokens.Remove(name);
            this.argumentTokens.Add(new CommandLineArgumentToken(name, size, minOccurance, maxOccurance));
        }
        public void Define(string name, int size)
        {
            this.argumentTokens.Remove(name);
            this.argumentTokens.Add(new CommandLineArgumentToken(name, size));
        }
        public void Define(string name)
        {
            this.argumentTokens.Remove(name);
            this.argumentTokens.Add(new CommandLineArgumentToken(name));
        }
        public void Define(CommandLineArgumentToken token)
        {
            ArgumentHelper.AssertNotNull(token, nameof(token));

            this.argumentTokens.Remove(token.Name);
            this.argumentTokens.Add(token);
        }
        /// <summary>
        /// Copies every token of another parser into this one, replacing tokens with matching
        /// names; the other parser's switch character and case setting are not taken.
        /// </summary>
        public void Define(CommandLineParser parser)
        {
            ArgumentHelper.AssertNotNull(parser, nameof(parser));

            foreach(CommandLineArgumentToken token in parser.argumentTokens)
            {
                this.Define(token);
            }
        }
        /// <summary>
        /// Each of these Get methods returns -1 when the name is not defined.
        /// </summary>
        public int GetMinSize(string name)
        {
            return this.argumentTokens.Contains(name) ? this.argumentTokens[name].MinSize : -1;
        }
        public int GetMaxSize(string name)
        {
            return this.argumentTokens.Contains(name) ? this.argumentTokens[name].MaxSize : -1;
        }
        public int GetMinOccurance(string name)
        {
            return this.argumentTokens.Contains(name) ? this.argumentTokens[name].MinOccurance : -1;
        }
        public int GetMaxOccurance(string name)
        {
            return this.argumentTokens.Contains(name) ? this.argumentTokens[name].MaxOccurance : -1;
        }
        public bool IsDefined(string name)
        {
            return this.argumentTokens.Contains(name);
        }
        /// <summary>
        /// Returns true for a defined name or, when IgnoreInvalidArguments is on, for any name
        /// starting with the switch character; in that case a token allowing 0 to int.MaxValue
        /// values and occurrences is made on the spot and is not stored.
        /// </summary>
        public bool IsDefined(string name, out CommandLineArgumentToken token)
        {
            if(name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if(this.argumentTokens.Contains(name))
            {
                token = this.argumentTokens[name];

                return true;
            }

            if(name.Length > 0 && this.ignoreInvalidArguments && name[0] == this.switchChar)
            {
                token = new CommandLineArgumentToken(name, 0, int.MaxValue, 0, int.MaxValue);

                return true;
            }

            token = null;

            return false;
        }
        /// <summary>
        /// Returns true only when no messages were produced. The first pass checks each defined
        /// token's occurrence count; arguments accepted only through IgnoreInvalidArguments have no
        /// stored token and so no occurrence limits. The second pass checks value counts and flags
        /// undefined names other than *.
        /// </summary>
        public bool Validate(CommandLineArgumentCollection arguments, out string[] messages)
        {
            ArgumentHelper.AssertNotNull(arguments, nameof(arguments));

            List<string> errors = new List<string>();

            foreach(CommandLineArgumentToken token in this.argumentTokens)
            {
                CommandLineArgumentCollection matches = arguments.GetAll(token.Name, this.caseSensitive);

                // Too many occurrences are reported with the spelling of the last match; the
                // minimum is checked only when the maximum is not exceeded, so one token yields at
                // most one occurrence message.
                if(token.MaxOccurance > -1 && matches.Count > token.MaxOccurance)
                {
                    errors.Add(string.Format("{0} occurs too many times ({1}).  Maximum allowed is {2}.", matches[matches.Count - 1].Name, matches.Count, token.MaxOccurance));
                }
                else if(matches.Count < token.MinOccurance)
                {
                    errors.Add(string.Format("Missing required argument: {0}", token.Name));
                }
            }

            foreach(CommandLineArgument argument in arguments)
            {
                CommandLineArgumentToken match;

                if(this.IsDefined(argument.Name, out match))
                {
                    // Only a shortfall against MinSize is reported: MinSize 2 with one value
                    // yields is missing 1 required value., while values beyond MinSize make
                    // missing negative and give no message.
                    if(match.MinSize > -1 && argument.Values.Count != match.MinSize)
                    {
                        int missing = match.MinSize - argument.Values.Count;

                        if(missing == 1)
                        {
                            errors.Add(string.Format("{0} is missing {1} required value.", argument.Name, missing));
                        }
                        else if(missing > 1)
                        {
                            errors.Add(string.Format("{0} is missing {1} required values.", argument.Name, missing));
                        }
                    }
                }
                else if(argument.Name != "*")
                {
                    errors.Add(string.Format("Invalid argument: {0}", argument.Name));
                }
            }

            messages = errors.ToArray();

            return errors.Count == 0;
        }
        /// <summary>
        /// Groups arguments without consulting defined tokens. Every argument starting with the
        /// switch character becomes its own valueless argument and every other non-empty argument a
        /// separate * argument, so [-a, x, -b] gives -a, * x, -b. Empty strings are dropped and
        /// nothing is validated.
        /// </summary>
        public CommandLineArgumentCollection ParseFree(string[] args)
        {
            ArgumentHelper.AssertNotNull(args, nameof(args));

            CommandLineArgumentCollection result  = new CommandLineArgumentCollection();
            CommandLineArgument current = null;

            foreach(string arg in args)
            {
                bool processed = false;

                if(arg.Length > 0 && arg[0] == this.switchChar)
                {
                    // current is only ever created from an argument starting with the switch
                    // character, so the last test always holds here and a repeated switch still
                    // opens a new argument.
                    if(current == null || string.Compare(current.Name, arg, !this.caseSensitive) != 0 ||
                        (current.Name[0] == this.switchChar))
                    {
                        current = new CommandLineArgument(arg);

                        result.Add(current);

                        processed = true;
                    }
                }

                if(!processed && current != null)
                {
                    if(arg.Length > 0)
                    {
                        current = null;

                        result.Add(new CommandLineArgument("*", arg));
                    }
                    else
                    {
                        current = null;
                    }
                }
                else if(!processed && arg.Length > 0)
                {
                    result.Add(new CommandLineArgument("*", arg));
                }
            }

            return result;
        }
        /// <summary>
        /// Splits the string with Split and parses the resulting array.
        /// </summary>
        public bool Parse(string argString, out CommandLineArgumentCollection arguments, out string[] messages)
        {
            return this.Parse(CommandLineParser.Split(argString), out arguments, out messages);
        }
        /// <summary>
        /// Returns true only when parsing raised no errors and Validate passed; arguments holds the
        /// parsed collection either way, and messages holds parse errors followed by validation
        /// messages.
        /// </summary>
        public bool Parse(string[] args, out CommandLineArgumentCollection arguments, out string[] messages)
        {
            ArgumentHelper.AssertNotNull(args, nameof(args));

            CommandLineArgumentCollection argumentList = new CommandLineArgumentCollection();
            List<string>  errors       = new List<string>();

            // current is the argument still taking values, max its token's MaxSize, and position
            // the index of arg within args, used for tokens with a fixed ordinal position.
            CommandLineArgument current = null;
            int max = -1;
            int position = 0;

            foreach(string arg in args)
            {
                bool processed = false;
                CommandLineArgumentToken token;

                if(this.IsDefined(arg, out token))
                {
                    // A defined name opens a new argument unless it repeats the open argument's
                    // name and that name lacks the switch character, in which case it falls
                    // through and is taken as a value. A token with an ordinal position is
                    // recognized only at that index; elsewhere it is handled as a value or bare
                    // argument.
                    if(current == null || string.Compare(current.Name, arg, !this.caseSensitive) != 0 ||
                        (current.Name[0] == this.switchChar))
                    {
                        if(token.OrdinalPosition == -1 || (token.OrdinalPosition > -1 && token.OrdinalPosition == position))
                        {
                            current = new CommandLineArgument(arg);

                            argumentList.Add(current);

                            // Tokens built with the default sizes have MaxSize 0, so their
                            // argument closes as soon as the next unrecognized argument arrives,
                            // and that argument becomes a bare * value.
                            max = token.MaxSize;

                            processed = true;
                        }
                    }
                }

                if(!processed && current != null)
                {
                    // Once the open argument holds max values it is closed and this argument is
                    // handled as if none were open: a plain value becomes *, an undefined switch
                    // an error, and an empty string is dropped. Below max, anything not recognized
                    // as a defined name, even an empty string or an undefined switch, is added as
                    // a value. With -db of MaxSize 1, [-db, x, y] gives -db [x] and * [y].
                    if(current.Values.Count == max)
                    {
                        current = null;

                        if(arg.Length > 0)
                        {
                            if(arg[0] != this.switchChar)
                            {
                                argumentList.Add(new CommandLineArgument("*", arg));
                            }
                            else if(!this.ignoreInvalidArguments)
                            {
                                errors.Add(string.Format("Invalid argument: {0}", arg));
                            }
                        }
                    }
                    else
                    {
                        current.Values.Add(arg);
                    }
                }
                else if(!processed && arg.Length > 0)
                {
                    if(arg[0] != this.switchChar)
                    {
                        argumentList.Add(new CommandLineArgument("*", arg));
                    }
                    else if(!this.ignoreInvalidArguments)
                    {
                        errors.Add(string.Format("Invalid argument: {0}", arg));
                    }
                }

                position++;
            }

            {
                // Validate runs even when parsing raised errors, so all problems are reported
                // together, with its messages placed after the parse errors.
                bool validated = this.Validate(argumentList, out messages) && (errors.Count == 0);

                errors.AddRange(messages);

                messages  = errors.ToArray();
                arguments = argumentList;

                return validated;
            }
        }
        #region Splitting Methods
        /// <summary>
        /// Breaks a command string into arguments by backslash and double-quote rules: 2n
        /// backslashes before a quote give n backslashes and the quote toggles quoting, 2n+1 give n
        /// backslashes and a literal quote, and backslashes not before a quote are kept as they
        /// are. Spaces outside quotes separate arguments, so a\\"b c" yields the single argument
        /// a\b c. Null or empty input gives an empty array.
        /// </summary>
        public static string[] Split(string commandString)
        {
            List<string> arguments = new List<string>();

            if((commandString != null) && (commandString.Length > 0))
            {
                int currentIndex = 0;

                // Skips leading whitespace of any kind; after this only the space character
                // separates arguments, so tabs stay inside an argument.
                for(; currentIndex < commandString.Length; currentIndex++)
                {
                    if(!char.IsWhiteSpace(commandString[currentIndex]))
                    {
                        break;
                    }
                }
                StringBuilder buffer = new StringBuilder();
                bool inQuotes = false;
                int numBackSlashes = 0;
                // Counts literal double quotes across all arguments of this call and is passed by
                // ref to UnescapeArg, so caret handling in one argument depends on quotes in
                // earlier ones too.
                int quoteCount = 0;
                for (; currentIndex < commandString.Length; currentIndex++)
                {
                    if (commandString[currentIndex] == '"')
                    {
                        if (numBackSlashes % 2 == 0)
                        {
                            buffer.Append('\\', numBackSlashes / 2);
                            inQuotes = !inQuotes;
                        }
                        else
                        {
                            buffer.Append('\\', numBackSlashes / 2);
                            buffer.Append('"');
                        }
                        numBackSlashes = 0;
                    }
                    else if (commandString[currentIndex] == '\\')
                    {
                        numBackSlashes++;
                    }
                    else
                    {
                        // Backslashes not followed by a quote are written back unchanged before
                        // the current character.
                        if (numBackSlashes > 0)
                        {
                            buffer.Append('\\', numBackSlashes);
                            numBackSlashes = 0;
                        }
                        // A space outside quotes ends the argument, so an empty quoted pair
                        // followed by a space, as in "" x, yields an empty argument.
                        if (commandString[currentIndex] == ' ' && !inQuotes)
                        {
                            UnescapeArg(buffer, ref quoteCount);
                            arguments.Add(buffer.ToString());
                            buffer.Length = 0;
                            // skip extra spaces between args
                            while (currentIndex + 1 < commandString.Length && commandString[currentIndex + 1] == ' ')
                            {
                                currentIndex++;
                            }
                        }
                        else
                        {
                            buffer.Append(commandString[currentIndex]);
                        }
                    }
                }

                // Backslashes left at the end precede no quote, so they are kept literally.
                if (numBackSlashes > 0)
                {
                    buffer.Append('\\', numBackSlashes);
                }

                // The last argument is added when it has text or its quote was never closed; a
                // trailing "" with nothing else is dropped, unlike the same pair before a space.
                if (buffer.Length > 0 || inQuotes)
                {
                    UnescapeArg(buffer, ref quoteCount);
                    arguments.Add(buffer.ToString());
                }
            }

            return arguments.ToArray();
        }

        /// <summary>
        /// Once an odd number of literal double quotes has been seen, counted across calls through
        /// quoteCount, removes caret escapes in place. A caret is removed unless the previous
        /// character was a caret kept as escaped text; after a removal last is true, so a caret
        /// right after is kept, turning ^^ into ^ and ^&amp; into &amp;. Carets seen while the
        /// count is even are all kept.
        /// </summary>
        private static void UnescapeArg(StringBuilder arg, ref int quoteCount)
        {
            bool last = false;

            for (int i = 0; i < arg.Length; i++)
            {
                char current = arg[i];

                switch (current)
                {
                    case '"':
                        {
                            quoteCount++;
                            last = false;
                            break;
                        }
                    case '^':
                        {
                            if (!last && quoteCount % 2 != 0)
                            {
                                // The post-decrement steps i back so the character that shifts
                                // into this slot is examined next.
                                arg.Remove(i--, 1);
                            }

                            last = !last;
                            break;
                        }
                    default:
                        {
                            last = false;
                            break;
                        }
                }
            }
        }
        #endregion
        #endregion
    }
}
