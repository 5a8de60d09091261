/*
 * Maps option names to "|"-separated aliases registered with AddValue and AddSwitch before Parse.
 * Parse splits the command line into words and records each matched value or switch under its
 * option name. GetSwitch and GetValue then answer by that name, not by alias. Value options are
 * checked before switches, so an alias registered as both acts as a value option, and a repeated
 * value option keeps its last value.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Intel.My.Bootstrapper.UX
{
    /// <summary>
    /// Named switches and value options of the bootstrapper's command line, each with its
    /// "|"-separated aliases. Words that match no option are ignored.
    /// </summary>
    public class CommandLineOptions
    {
        /// <summary>
        /// Option name to aliases; adding a name again replaces its aliases.
        /// </summary>
        private Dictionary<string, string[]> _valueOptions = new Dictionary<string, string[]>();
        private Dictionary<string, string[]> _switchOptions = new Dictionary<string, string[]>();
        /// <summary>
        /// Parsed results, keyed by option name rather than alias.
        /// </summary>
        private Dictionary<string, string> _values = new Dictionary<string, string>();
        private HashSet<string> _switches = new HashSet<string>();

        public void AddValue(string name, string aliases)
        {
            _valueOptions[name] = aliases.Split('|');
        }

        public void AddSwitch(string name, string aliases)
        {
            _switchOptions[name] = aliases.Split('|');
        }

        /// <summary>
        /// Quotes group words; aliases match case-insensitively, and a value option takes the next
        /// word as its value.
        /// </summary>
        public void Parse(string commandLine)
        {
            List<string> words = SplitWords(commandLine);
            for (int i = 0; i < words.Count; i++)
            {
                string name = FindOption(_valueOptions, words[i]);
                if (name != null)
                {
                    // A value option given as the last word records nothing, so GetValue stays
                    // null.
                    if (i + 1 < words.Count)
                    {
                        // The ++i consumes the value so it is not tested as an option; it is taken
                        // as is, e.g. "/log /quiet" sets log to "/quiet".
                        _values[name] = words[++i];
                    }
                    // Keeps a value-option word from also being matched as a switch.
                    continue;
                }

                name = FindOption(_switchOptions, words[i]);
                if (name != null)
                {
                    _switches.Add(name);
                }
            }
        }

        public bool GetSwitch(string name)
        {
            return _switches.Contains(name);
        }

        public string GetValue(string name)
        {
            if (_values.ContainsKey(name))
            {
                return _values[name];
            }
            return null;
        }

        /// <summary>
        /// Scans every option and alias and returns the first match in dictionary order;
        /// string.Compare with ignoreCase true compares using the current culture.
        /// </summary>
        private static string FindOption(Dictionary<string, string[]> options, string word)
        {
            foreach (KeyValuePair<string, string[]> option in options)
            {
                foreach (string alias in option.Value)
                {
                    if (string.Compare(alias, word, true) == 0)
                    {
                        return option.Key;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A quote toggles quoting and is dropped, so "C:\Program Files" becomes one word, and a"b
        /// c"d gives ab cd; unquoted whitespace ends a word, runs of it yield nothing, and an
        /// unclosed quote runs to the end.
        /// </summary>
        private static List<string> SplitWords(string commandLine)
        {
            List<string> words = new List<string>();
            StringBuilder word = new StringBuilder();
            bool quoted = false;
            bool inWord = false;
            foreach (char c in commandLine)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    // Marking the word started lets "" yield an empty word.
                    inWord = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (inWord)
                    {
                        words.Add(word.ToString());
                        word.Clear();
                        inWord = false;
                    }
                }
                else
                {
                    word.Append(c);
                    inWord = true;
                }
            }
            // Flushes the last word, which has no whitespace after it.
            if (inWord)
            {
                words.Add(word.ToString());
            }
            return words;
        }
    }
}
