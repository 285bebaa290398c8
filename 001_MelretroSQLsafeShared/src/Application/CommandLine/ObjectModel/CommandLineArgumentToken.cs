/*
 * Describes one allowed command-line argument: its name, how many values it takes (minimum and
 * maximum size), how many times it may appear, and optionally the exact index in the argument list
 * where it must stand. Instances are immutable. CommandLineParser keeps them in a collection keyed
 * by name and reads these limits while parsing and validating.
 */
using System;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    [Serializable]
    public class CommandLineArgumentToken
    {
        #region Constants
        /// <summary>
        /// Defaults: no values, zero to one occurrence, and an ordinal position of -1, which lets
        /// the parser accept the argument at any index.
        /// </summary>
        private const int DEFAULT_MIN_SIZE         = 0;
        private const int DEFAULT_MAX_SIZE         = 0;
        private const int DEFAULT_MIN_OCCURANCE    = 0;
        private const int DEFAULT_MAX_OCCURANCE    = 1;
        private const int DEFAULT_ORDINAL_POSITION = -1;
        #endregion
        #region Fields
        private readonly string name;
        private readonly int    minSize;
        private readonly int    maxSize;
        private readonly int    minOccurance;
        private readonly int    maxOccurance        = CommandLineArgumentToken.DEFAULT_MAX_OCCURANCE;
        private readonly int    ordinalPosition     = CommandLineArgumentToken.DEFAULT_ORDINAL_POSITION;
        #endregion
        #region Constructors
        /// <summary>
        /// Each number is checked through ArgumentHelper with its default as lower bound and
        /// int.MaxValue as upper bound, so maxOccurance must be at least 1 and ordinalPosition at
        /// least -1.
        /// </summary>
        public CommandLineArgumentToken(string name, int minSize, int maxSize, int minOccurance, int maxOccurance, int ordinalPosition)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, nameof(name));
            ArgumentHelper.AssertNotOutOfRange(minSize, CommandLineArgumentToken.DEFAULT_MIN_SIZE, int.MaxValue, nameof(minOccurance));
            ArgumentHelper.AssertNotOutOfRange(maxSize, CommandLineArgumentToken.DEFAULT_MAX_SIZE, int.MaxValue, nameof(maxOccurance));
            ArgumentHelper.AssertNotOutOfRange(minOccurance, CommandLineArgumentToken.DEFAULT_MIN_OCCURANCE, int.MaxValue, nameof(minOccurance));
            ArgumentHelper.AssertNotOutOfRange(maxOccurance, CommandLineArgumentToken.DEFAULT_MAX_OCCURANCE, int.MaxValue, nameof(maxOccurance));
            ArgumentHelper.AssertNotOutOfRange(ordinalPosition, CommandLineArgumentToken.DEFAULT_ORDINAL_POSITION, int.MaxValue, nameof(ordinalPosition));

            this.name            = name;
            this.minSize         = minSize;
            this.maxSize         = maxSize;
            this.minOccurance    = minOccurance;
            this.maxOccurance    = maxOccurance;
            this.ordinalPosition = ordinalPosition;
        }
        public CommandLineArgumentToken(string name, int minSize, int maxSize, int minOccurance, int maxOccurance)
            : this(name, minSize, maxSize, minOccurance, maxOccurance, CommandLineArgumentToken.DEFAULT_ORDINAL_POSITION)
        {
        }
        /// <summary>
        /// Sets both minimum and maximum size to size, so the argument takes exactly that many
        /// values.
        /// </summary>
        public CommandLineArgumentToken(string name, int size, int minOccurance, int maxOccurance)
            : this(name, size, size, minOccurance, maxOccurance)
        {
        }
        public CommandLineArgumentToken(string name, int size)
            : this(name, size, size, CommandLineArgumentToken.DEFAULT_MIN_OCCURANCE, CommandLineArgumentToken.DEFAULT_MAX_OCCURANCE)
        {
        }
        /// <summary>
        /// A flag: no values and at most one occurrence.
        /// </summary>
        public CommandLineArgumentToken(string name)
            : this(name, CommandLineArgumentToken.DEFAULT_MIN_SIZE, CommandLineArgumentToken.DEFAULT_MIN_SIZE, CommandLineArgumentToken.DEFAULT_MIN_OCCURANCE, CommandLineArgumentToken.DEFAULT_MAX_OCCURANCE)
        {
        }
        #endregion
        #region Properties
        public string Name            { get { return this.name;            } }
        public int    MinSize         { get { return this.minSize;         } }
        public int    MaxSize         { get { return this.maxSize;         } }
        public int    MinOccurance    { get { return this.minOccurance;    } }
        public int    MaxOccurance    { get { return this.maxOccurance;    } }
        public int    OrdinalPosition { get { return this.ordinalPosition; } }
        #endregion
        #region Methods
        public bool IsMatch(string name)
        {
            return this.IsMatch(name, false);
        }
        /// <summary>
        /// Compares with string.Compare, case-insensitively by default and using the current
        /// culture.
        /// </summary>
        public bool IsMatch(string name, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, nameof(name));

            return string.Compare(name, this.name, !caseSensitive) == 0;
        }
        /// <summary>
        /// Lets a token be passed wherever a string name is expected, such as the string lookups of
        /// CommandLineArgumentCollection.
        /// </summary>
        public static implicit operator string(CommandLineArgumentToken token)
        {
            return token.name;
        }
        public override string ToString()
        {
            return this.name;
        }
        #endregion
    }
}
