/*
 * Stores command-line arguments in the order given and looks them up by name, case-insensitively
 * unless a call asks otherwise. Lookups come in First, Last and All forms, and each token overload
 * forwards the token's name to the string overload; the Process forms run a callback on the
 * matches and report whether any were found. SplitIntoBackupSets cuts the ordered list into groups
 * that each begin at a Diff or Log argument. Items are kept by reference, so results of GetAll
 * share objects with this collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
    public sealed class CommandLineArgumentCollection : Collection<CommandLineArgument>
    {
        #region Constructors
        public CommandLineArgumentCollection()
        {
        }
        /// <summary>
        /// Appends the contents of each collection in turn, keeping their order; duplicates are
        /// kept.
        /// </summary>
        public CommandLineArgumentCollection(params CommandLineArgumentCollection[] collections)
        {
            foreach(CommandLineArgumentCollection collection in collections)
            {
                this.AddRange(collection);
            }
        }
        public CommandLineArgumentCollection(IEnumerable<CommandLineArgument> items)
        {
            this.AddRange(items);
        }
        public CommandLineArgumentCollection(params CommandLineArgument[] items)
        {
            this.AddRange(items);
        }
        #endregion
        #region Methods
        /// <summary>
        /// Adds a new valueless argument named after the token and returns it so the caller can
        /// fill in its values.
        /// </summary>
        public CommandLineArgument Add(CommandLineArgumentToken token)
        {
            if(token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            CommandLineArgument argument = new CommandLineArgument(token.Name);

            this.Add(argument);

            return argument;
        }
        public CommandLineArgument Add(CommandLineArgumentToken token, params string[] values)
        {
            if(token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            CommandLineArgument argument = new CommandLineArgument(token.Name, values);

            this.Add(argument);

            return argument;
        }
        /// <summary>
        /// Goes through base.Add so each item is appended as it is, not through the token overloads
        /// above.
        /// </summary>
        public void AddRange(IEnumerable<CommandLineArgument> range)
        {
            if(range == null)
            {
                throw new ArgumentNullException(nameof(range));
            }

            foreach(CommandLineArgument argument in range)
            {
                base.Add(argument);
            }
        }
        public CommandLineArgumentCollection GetAll(CommandLineArgumentToken token)
        {
            ArgumentHelper.AssertNotNull(token, nameof(token));

            return this.GetAll(token.Name, false);
        }
        public CommandLineArgumentCollection GetAll(string name)
        {
            return this.GetAll(name, false);
        }
        public CommandLineArgumentCollection GetAll(CommandLineArgumentToken token, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNull(token, nameof(token));

            return this.GetAll(token.Name, caseSensitive);
        }
        /// <summary>
        /// Builds a new collection of the matching arguments in their original order; it is empty,
        /// not null, when nothing matches. string.Compare with ignoreCase true compares using the
        /// current culture.
        /// </summary>
        public CommandLineArgumentCollection GetAll(string name, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, nameof(name));

            CommandLineArgumentCollection range = new CommandLineArgumentCollection();

            foreach(CommandLineArgument argument in this)
            {
                if(string.Compare(name, argument.Name, !caseSensitive) == 0)
                {
                    range.Add(argument);
                }
            }

            return range;
        }
        public CommandLineArgument GetFirst(CommandLineArgumentToken token)
        {
            return this.GetFirst(token, false);
        }
        public CommandLineArgument GetFirst(string name)
        {
            return this.GetFirst(name, false);
        }
        public CommandLineArgument GetFirst(CommandLineArgumentToken token, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNull(token, nameof(token));

            return this.GetFirst(token.Name, caseSensitive);
        }
        /// <summary>
        /// Scans from the front and returns null when no argument has the name.
        /// </summary>
        public CommandLineArgument GetFirst(string name, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, nameof(name));

            foreach(CommandLineArgument argument in this)
            {
                if(string.Compare(name, argument.Name, !caseSensitive) == 0)
                {
                    return argument;
                }
            }

            return null;
        }
        public CommandLineArgument GetLast(CommandLineArgumentToken token)
        {
            return this.GetLast(token, false);
        }
        public CommandLineArgument GetLast(string name)
        {
            return this.GetLast(name, false);
        }
        public CommandLineArgument GetLast(CommandLineArgumentToken token, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNull(token, nameof(token));

            return this.GetLast(token.Name, caseSensitive);
        }
        /// <summary>
        /// Scans backwards so the latest occurrence wins: for two arguments named -db holding a and
        /// then b, it returns the one holding b. Returns null when none match.
        /// </summary>
        public CommandLineArgument GetLast(string name, bool caseSensitive)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, nameof(name));

            for(int i = this.Count - 1; i > -1; i--)
            {
                if(string.Compare(name, this[i].Name, !caseSensitive) == 0)
                {
                    return this[i];
                }
            }

            return null;
        }
        public bool ProcessAll(CommandLineArgumentToken token, Action<CommandLineArgument> action)
        {
            if(token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            return this.ProcessAll(token.Name, false, action);
        }
        public bool ProcessAll(string name, Action<CommandLineArgument> action)
        {
            return this.ProcessAll(name, false, action);
        }
        public bool ProcessAll(CommandLineArgumentToken token, bool caseSensitive, Action<CommandLineArgument> action)
        {
            if(token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            return this.ProcessAll(token.Name, caseSensitive, action);
        }
        /// <summary>
        /// Returns true only if at least one argument matched and the action ran. The loop walks
        /// the separate collection GetAll builds, so changes the action makes to this collection do
        /// not alter which arguments are visited.
        /// </summary>
        public bool ProcessAll(string name, bool caseSensitive, Action<CommandLineArgument> action)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, nameof(name));
            ArgumentHelper.AssertNotNull(action, nameof(action));

            bool result = false;

            foreach(CommandLineArgument argument in this.GetAll(name, caseSensitive))
            {
                result = true;

                action(argument);
            }

            return result;
        }
        public bool ProcessFirst(CommandLineArgumentToken token, Action<CommandLineArgument> action)
        {
            if(token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            return this.ProcessFirst(token.Name, false, action);
        }
        public bool ProcessFirst(string name, Action<CommandLineArgument> action)
        {
            return this.ProcessFirst(name, false, action);
        }
        public bool ProcessFirst(CommandLineArgumentToken token, bool caseSensitive, Action<CommandLineArgument> action)
        {
            ArgumentHelper.AssertNotNull(token, nameof(token));

            return this.ProcessFirst(token.Name, caseSensitive, action);
        }
        /// <summary>
        /// Runs the action on the first match only and returns at once, so later matches are not
        /// touched.
        /// </summary>
        public bool ProcessFirst(string name, bool caseSensitive, Action<CommandLineArgument> action)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, nameof(name));
            ArgumentHelper.AssertNotNull(action, nameof(action));

            foreach(CommandLineArgument argument in this)
            {
                if(string.Compare(name, argument.Name, !caseSensitive) == 0)
                {
                    action(argument);

                    return true;
                }
            }

            return false;
        }
        public bool ProcessLast(CommandLineArgumentToken token, Action<CommandLineArgument> action)
        {
            if(token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            return this.ProcessLast(token.Name, false, action);
        }
        public bool ProcessLast(string name, Action<CommandLineArgument> action)
        {
            return this.ProcessLast(name, false, action);
        }
        public bool ProcessLast(CommandLineArgumentToken token, bool caseSensitive, Action<CommandLineArgument> action)
        {
            if(token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            return this.ProcessLast(token.Name, caseSensitive, action);
        }
        /// <summary>
        /// Searches from the end, so only the last match is passed to the action.
        /// </summary>
        public bool ProcessLast(string name, bool caseSensitive, Action<CommandLineArgument> action)
        {
            ArgumentHelper.AssertNotNullOrEmpty(name, nameof(name));
            ArgumentHelper.AssertNotNull(action, nameof(action));

            for(int i = this.Count - 1; i > -1; i--)
            {
                if(string.Compare(name, this[i].Name, !caseSensitive) == 0)
                {
                    action(this[i]);

                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Compares case-insensitively, by way of GetFirst.
        /// </summary>
        public bool Contains(CommandLineArgumentToken token)
        {
            return this.GetFirst(token) != null;
        }

        /// <summary>
        /// Splits the arguments, in order, into groups: the first group collects everything before
        /// the first Diff or Log argument, and each Diff or Log argument starts a new group that
        /// also takes every following argument up to the next Diff or Log. Arguments named Full,
        /// Db, Diff, Log, Y give [[Full, Db], [Diff], [Log, Y]]. The first group is always present
        /// and is empty when the list starts with Diff or Log.
        /// </summary>
        public List<CommandLineArgumentCollection> SplitIntoBackupSets()
        {
	        List<CommandLineArgumentCollection> backups = new List<CommandLineArgumentCollection>();
	        // Index of the group currently being filled; it always equals backups.Count - 1.
	        int backupFile = 0;

	        // Create the first backup set
	        backups.Add(new CommandLineArgumentCollection());

	       // Create additional backup sets as needed
	        foreach (CommandLineArgument argument in this)
	        {
		        // Names are matched case-insensitively against the names of CliOption.Diff and
		        // CliOption.Log.
		        if (string.Compare(argument.Name, CliOption.Diff.Name, true) == 0 || string.Compare(argument.Name, CliOption.Log.Name, true) == 0)
		        {
			        backups.Add(new CommandLineArgumentCollection());
			        // The pre-increment moves the index to the group just added before the
			        // argument is placed in it.
			        backups[++backupFile].Add(argument);
		        }
		        else
		        {
			        backups[backupFile].Add(argument);
		        }
	        }

	       return backups;
        }

        #endregion
    }
}
