using System;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Case-insensitive string comparison and manipulation helper functions.
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Compares a string to a pattern, ignoring case.
        /// </summary>
        /// <param name="s">string to compare the pattern to</param>
        /// <param name="match">pattern to use -- *, %, ?, ^, [pattern] and [pattern1-pattern2] are recognized and expand like sql patterns</param>
        /// <returns></returns>
        public static bool Like(string s, string match)
        {
            // Compares while ignoring case.
            return Like(s, match, true);
        }

        /// <summary>
        /// Compares a string to a pattern.
        /// </summary>
        /// <param name="s">string to compare the pattern to</param>
        /// <param name="match">pattern to use -- *, %, ?, ^, [pattern] and [pattern1-pattern2] are recognized and expand like sql patterns</param>
        /// <param name="caseInsensitive">compare strings ignoring case or not</param>
        /// <returns></returns>
        public static bool Like(string s, string match, bool caseInsensitive)
        {
            //If any are null then return false
            if (match == null || s == null)
            {
                return false;
            }

            //If we are comparing case insensitively make the strings all Uppercase
            if (caseInsensitive)
            {
                // Uses invariant uppercase so the result does not change with the current culture.
                s = s.ToUpperInvariant();
                match = match.ToUpperInvariant();
            }


            #region Adopted Piece of Code

            int index = 0;

            bool wildCard = false;
            string container = null;
            bool negated = false;
            bool toReturn = true;
            //For each character in the pattern
            for (int i = 0; i < match.Length; i++)
            {
                //If we are on the last character of the pattern and it is a wildcard then return true no matter what
                if (i == match.Length - 1)
                {
                    // A trailing % or * matches anything that is left, even if earlier characters
                    // did not line up.
                    if (match[i] == '%' || match[i] == '*')
                    {
                        return true;
                    }
                }
                bool compareChar = true;

                //If it is a backslash, move forward one and take the next character literally
                if (match[i] == '\\')
                {
                    // The next pattern character is compared literally. A trailing backslash is
                    // compared as itself.
                    i++;

                    //If there are no more characters in the pattern after the backslash, reset back to the backslash
                    if (i == match.Length)
                    {
                        i--;
                    }
                }
                else
                {
                    //If it is a wildcard..
                    if (match[i] == '%' || match[i] == '*')
                    {
                        //Set wildcard to true and move onto the next character
                        wildCard = true;
                        string rev;
                        // Takes the pattern with every wildcard removed. A leading wildcard is
                        // handled as a suffix test: true if s ends with this text after an
                        // occurrence of it.
                        rev = match.Replace("*", "").Replace("%", "");
                        if (s.Contains(rev) && i == 0)
                        {
                            var split = s.Split(new[] { rev }, StringSplitOptions.RemoveEmptyEntries);
                            for (var j = 0; j < split.Length; j++)
                            {
                                var eachIndex = s.IndexOf(rev, s.IndexOf(split[j]), StringComparison.CurrentCultureIgnoreCase);
                                if (eachIndex != -1)
                                {
                                    var reverted = s.Substring(eachIndex, s.Length - eachIndex);
                                    if (reverted == rev)
                                    {
                                        return true;
                                    }
                                }
                                // If this suffix test fails, the result becomes false even when
                                // the scan below matches.
                                toReturn = false;

                            }

                        }
                        continue;
                    }
                    
                    //If it is an underscore then just skip the next letter
                    if (match[i] == '_')
                    {
                        // '_' consumes exactly one source character and fails at the end of the
                        // source.
                        if (index == s.Length)
                        {
                            return false;
                        }
                        index++;
                        continue;
                    }
                        //If it is a [ grab the entire container to make comparisons on
                    else if (match[i] == '[')
                    {
                        //Find the end of the container
                        int endContainer = match.IndexOf(']', i);

                        //If there is no end to the container then the match fails
                        if (endContainer == -1)
                        {
                            return false;
                        }

                        //Set the container equal to the contents of the container
                        container = match.Substring(i + 1, endContainer - i - 1);
                        // A leading ^ negates the set, and "\^" inside the brackets stands for a
                        // literal caret.
                        negated = container.StartsWith("^");
                        if (negated)
                        {
                            container = container.Remove(0, 1);
                        }
                        container = container.Replace("\\^", "^");

                        //There is really no need to compare the next character since it was contained
                        compareChar = false;

                        //Move past it
                        i = endContainer;

                        //If it is a range then translate it to the list of its characters
                        if (container.Length == 3 && container[1] == '-')
                        {
                            string tmp = "";
                            char a = container[0];
                            char b = container[2];

                            //Get the range in the correct order
                            if (b < a)
                            {
                                a = b;
                                b = container[0];
                            }

                            //Add each character
                            for (char c = a; c <= b; c++)
                            {
                                tmp += c;
                            }

                            //set the container to this new pattern
                            container = tmp;
                        }

                        //If we never find the end of the container then return false
                        if (endContainer == -1)
                        {
                            return false;
                        }
                    }
                }

                // Scans the source for this pattern element. After a wildcard it may skip
                // characters, and otherwise it must match at the current position.
                bool found= false;

                //Check for each letter in the source to the pattern

                while (index < s.Length)
                {
                    //If we were expecting the current character then we found it and move along
                    if (compareChar && s[index] == match[i])
                    {
                        index++;
                        found = true;
                        break;
                    }

                    //If dealing with a bracketed container then use it's slightly complicated logic to check for a match
                    else if (container != null)
                    {
                        //Check if it is in the container
                        bool inContainer = container.Contains(s[index].ToString());

                        //If it is negated and wasn't suppose to be in the bracket or it isn't and was, match failed
                        if ((negated && inContainer != false) || (!negated && inContainer == false))
                        {
                            //If there is a wildcard, the next character wasn't found, and we didn't find the last 
                            //character in the bracket then we might find it in another position
                            if (wildCard && !inContainer)
                            {
                                index++;
                                continue;
                            }

                            //Seems we're out of luck
                            return false;
                        }

                        //Move past that character, make as if we found it and reset it back to null
                        index++;
                        found = true;
                        container = null;
                        break;
                    }

                        //If there was a wildcard then it is okay to just move along until we find a match
                    else if (wildCard)
                    {
                        index++;
                        continue;
                    }

                    //We failed to find the expected character yet there was no wildcard then we didn't find the pattern
                    else
                    {
                        break;
                    }
                }

                //We found the appropriate thing
                if (found)
                {
                    //If the rest of the source no longer holds the pattern, stop skipping characters
                    if(s.Substring(index, s.Length - index).Contains(match.Replace("*","").Replace("%",""))==false)
                    {
                        wildCard = false;
                    }
                }
                    //We never found the darn character
                else
                {
                    return false;
                }
            }

            //If we never went to the end of the source then return false
            if (index < s.Length)
            {
                // Unmatched trailing source is allowed only if the pattern contains '*' and the
                // source ends with the pattern's last literal character; a last '_' or set is not
                // checked. '%' does not count here.
                if (match.Contains("*") == false || (match[match.Length - 1] != ']' && match[match.Length - 1] != '_' && s[s.Length - 1] != match[match.Length - 1]))
                {
                    return false;
                }
            }
            #endregion
            return toReturn;
        }
    }
}
