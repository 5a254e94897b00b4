using RusticiSoftware.TinCanAPILibrary.Model;
using System;

namespace evranex.com.magic.vm.Analytics
{
    /// <summary>
    /// Holds the statement verbs used for analytics; each one is built on first access and kept in
    /// a static field, so callers receive that one object and any change to its Id or Display
    /// carries into every later use.
    /// </summary>
    public class Verbs
    {
        private const string VERBS_NAMESPACE = "http://www.learning-suite.example/mAnalytics/verbs";
        /// <summary>
        /// A null field means the verb has not been built yet; every getter tests for null before
        /// building.
        /// </summary>
        private static StatementVerb _objAttempted, _objHeard, _objPlayed, _objWatched, _objRead, _objLoggedIn, _objLoggedOut;

        /// <summary>
        /// Statement Verb indicating that the user 'heard' something at some point
        /// </summary>
        public static StatementVerb Heard
        {
            get
            {
                if (_objHeard == null)
                {
                    _objHeard = new StatementVerb()
                    {
                        Id = VERBS_NAMESPACE + "/heard",
                        Display = new LanguageMap()
                    };

                    _objHeard.Display.Add("en-US", "heard");
                }

                return _objHeard;
            }
        }

        /// <summary>
        /// Statement Verb indicating that the user 'played' something at some point
        /// </summary>
        public static StatementVerb Played
        {
            get
            {
                if (_objPlayed == null)
                {
                    _objPlayed = new StatementVerb()
                    {
                        Id = VERBS_NAMESPACE + "/played",
                        Display = new LanguageMap()
                    };

                    _objPlayed.Display.Add("en-US", "played");
                }

                return _objPlayed;
            }
        }

        /// <summary>
        /// Statement Verb indicating that the user 'watched' something at some point
        /// </summary>
        public static StatementVerb Watched
        {
            get
            {
                if (_objWatched == null)
                {
                    _objWatched = new StatementVerb()
                    {
                        Id = VERBS_NAMESPACE + "/watched",
                        Display = new LanguageMap()
                    };

                    _objWatched.Display.Add("en-US", "watched");
                }

                return _objWatched;
            }
        }

        /// <summary>
        /// Statement Verb indicating that the user 'read' something at some point
        /// </summary>
        public static StatementVerb Read
        {
            get
            {
                if (_objRead == null)
                {
                    _objRead = new StatementVerb()
                    {
                        Id = VERBS_NAMESPACE + "/read",
                        Display = new LanguageMap()
                    };

                    _objRead.Display.Add("en-US", "read");
                }

                return _objRead;
            }
        }

        /// <summary>
        /// Statement Verb indicating that the user 'attempted' something at some point
        /// </summary>
        public static StatementVerb Attempted
        {
            get
            {
                if (_objAttempted == null)
                {
                    // Unlike the other verbs, this one takes its name from the library's
                    // PredefinedVerbs enum, but its Id is still placed under VERBS_NAMESPACE.
                    _objAttempted = GenerateTinCanDefaultVerb(PredefinedVerbs.Attempted);
                }
                return _objAttempted;
            }
        }

        /// <summary>
        /// Statement Verb indicating that the user logged in
        /// </summary>
        public static StatementVerb Login
        {
            get
            {
                if (_objLoggedIn == null)
                {
                    _objLoggedIn = new StatementVerb()
                    {
                        Id = VERBS_NAMESPACE + "/loggedin",
                        Display = new LanguageMap()
                    };

                    // The display text is the same single lowercase word as the Id suffix, not a
                    // spaced phrase.
                    _objLoggedIn.Display.Add("en-US", "loggedin");
                }

                return _objLoggedIn;
            }
        }

        /// <summary>
        /// Statement Verb indicating that the user logged out
        /// </summary>
        public static StatementVerb Logout
        {
            get
            {
                if (_objLoggedOut == null)
                {
                    _objLoggedOut = new StatementVerb()
                    {
                        Id = VERBS_NAMESPACE + "/loggedout",
                        Display = new LanguageMap()
                    };

                    _objLoggedOut.Display.Add("en-US", "loggedout");
                }

                return _objLoggedOut;
            }
        }

        /// <summary>
        /// Generate the Tin Can API verbs
        /// </summary>
        private static StatementVerb GenerateTinCanDefaultVerb(PredefinedVerbs objpredefinedVerb)
        {
            // The enum name is lowercased for both the Id and the display text, e.g.
            // PredefinedVerbs.Attempted gives Id VERBS_NAMESPACE + "/attempted" and en-US display
            // "attempted".
            StatementVerb verb = new StatementVerb()
            {
                Id = VERBS_NAMESPACE + "/" + objpredefinedVerb.ToString().ToLower(),
                Display = new LanguageMap()
            };
            // The map is new at this point, so assigning through the indexer adds the single en-US
            // entry.
            verb.Display["en-US"] = objpredefinedVerb.ToString().ToLower();

            return verb;
        }
    }
}
