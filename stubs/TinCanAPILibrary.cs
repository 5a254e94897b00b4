// Stand-in for RusticiSoftware.TinCanAPILibrary (no package registry serves it): the xAPI statement model that
// Analytics/Verbs.cs and StatementGenerator build, and TinCanJsonConverter writing it as xAPI 1.0 statement JSON.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RusticiSoftware.TinCanAPILibrary.Model;

namespace RusticiSoftware.TinCanAPILibrary.Model
{
    /// <summary>
    /// Language tag to text map (xAPI "language map").
    /// </summary>
    public class LanguageMap : Dictionary<string, string>
    {
    }

    /// <summary>
    /// The verbs that xAPI defines.
    /// </summary>
    public enum PredefinedVerbs
    {
        Attempted
    }

    /// <summary>
    /// The verb of a statement.
    /// </summary>
    public class StatementVerb
    {
        public string Id { get; set; }
        public LanguageMap Display { get; set; }
    }

    /// <summary>
    /// The account that identifies an agent on a system.
    /// </summary>
    public class AgentAccount
    {
        public string HomePage { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The agent a statement is about.
    /// </summary>
    public class Actor
    {
        public Actor(string name, AgentAccount account)
        {
            Name = name;
            Account = account;
        }

        public string Name { get; private set; }
        public AgentAccount Account { get; private set; }
    }

    /// <summary>
    /// The definition of an activity.
    /// </summary>
    public class ActivityDefinition
    {
        public Uri Type { get; set; }
        public LanguageMap Name { get; set; }
        public Dictionary<Uri, object> Extensions { get; set; }
    }

    /// <summary>
    /// The object of a statement, or a context activity.
    /// </summary>
    public class Activity
    {
        public string Id { get; set; }
        public string ObjectType { get; set; }
        public ActivityDefinition Definition { get; set; }
    }

    /// <summary>
    /// The activities a statement took place in.
    /// </summary>
    public class ContextActivities
    {
        public Activity Parent { get; set; }
    }

    /// <summary>
    /// The context of a statement.
    /// </summary>
    public class Context
    {
        public Context(ContextActivities contextActivities)
        {
            ContextActivities = contextActivities;
        }

        public ContextActivities ContextActivities { get; private set; }
    }

    /// <summary>
    /// One xAPI statement, with its own new id.
    /// </summary>
    public class Statement
    {
        public Statement(Actor actor, StatementVerb verb, Activity activity, Context context)
        {
            Id = Guid.NewGuid().ToString();
            Actor = actor;
            Verb = verb;
            Object = activity;
            Context = context;
        }

        public string Id { get; private set; }
        public Actor Actor { get; private set; }
        public StatementVerb Verb { get; private set; }
        public Activity Object { get; private set; }
        public Context Context { get; private set; }
    }
}

namespace RusticiSoftware.TinCanAPILibrary
{
    /// <summary>
    /// Writes statements as xAPI 1.0 JSON.
    /// </summary>
    public class TinCanJsonConverter
    {
        private static readonly TinCanJsonConverter _objInstance = new TinCanJsonConverter();

        /// <summary>
        /// The one converter.
        /// </summary>
        public static TinCanJsonConverter Instance
        {
            get { return _objInstance; }
        }

        /// <summary>
        /// Serializes a statement (or any model object above) to xAPI JSON.
        /// </summary>
        public string SerializeToJSON(object value)
        {
            return ToJson(value).ToString(Newtonsoft.Json.Formatting.None);
        }

        private static JToken ToJson(object value)
        {
            JObject json = new JObject();
            if (value is Statement)
            {
                Statement statement = (Statement)value;
                json["id"] = statement.Id;
                Add(json, "actor", statement.Actor);
                Add(json, "verb", statement.Verb);
                Add(json, "object", statement.Object);
                Add(json, "context", statement.Context);
            }
            else if (value is Actor)
            {
                Actor actor = (Actor)value;
                json["objectType"] = "Agent";
                json["name"] = actor.Name;
                Add(json, "account", actor.Account);
            }
            else if (value is AgentAccount)
            {
                json["homePage"] = ((AgentAccount)value).HomePage;
                json["name"] = ((AgentAccount)value).Name;
            }
            else if (value is StatementVerb)
            {
                json["id"] = ((StatementVerb)value).Id;
                Add(json, "display", ((StatementVerb)value).Display);
            }
            else if (value is LanguageMap)
            {
                foreach (KeyValuePair<string, string> entry in (LanguageMap)value)
                {
                    json[entry.Key] = entry.Value;
                }
            }
            else if (value is Activity)
            {
                Activity activity = (Activity)value;
                json["objectType"] = activity.ObjectType ?? "Activity";
                json["id"] = activity.Id;
                Add(json, "definition", activity.Definition);
            }
            else if (value is ActivityDefinition)
            {
                ActivityDefinition definition = (ActivityDefinition)value;
                if (definition.Type != null)
                {
                    json["type"] = definition.Type.ToString();
                }
                Add(json, "name", definition.Name);
                if (definition.Extensions != null)
                {
                    JObject extensions = new JObject();
                    foreach (KeyValuePair<Uri, object> entry in definition.Extensions)
                    {
                        extensions[entry.Key.ToString()] = entry.Value == null ? JValue.CreateNull() : JToken.FromObject(entry.Value);
                    }
                    json["extensions"] = extensions;
                }
            }
            else if (value is Context)
            {
                Add(json, "contextActivities", ((Context)value).ContextActivities);
            }
            else if (value is ContextActivities)
            {
                Activity parent = ((ContextActivities)value).Parent;
                if (parent != null)
                {
                    json["parent"] = new JArray(ToJson(parent));
                }
            }
            return json;
        }

        private static void Add(JObject json, string name, object value)
        {
            if (value != null)
            {
                json[name] = ToJson(value);
            }
        }
    }
}
