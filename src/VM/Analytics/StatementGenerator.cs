/*
 * Builds Tin Can (xAPI) statements as JSON strings, either for product use (attempted, time spent,
 * watched) or for login and logout. The constructor builds the actor once from the user name,
 * login URL and tenant. Each public Create method checks its arguments, builds an activity, and
 * rebuilds the shared context's parent activity. It then joins actor, verb, activity and context
 * into a Statement and serializes it with a version and UTC timestamp added. Because the context
 * lives in a field, CreateContext has to run before GenerateStatement in every public method.
 */
using evranex.com.magic.vm;
using evranex.com.magic.enums;
using evranex.com.utils;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using RusticiSoftware.TinCanAPILibrary;
using RusticiSoftware.TinCanAPILibrary.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using evranex.com.magic.config;

namespace evranex.com.magic.vm.Analytics
{
    public class StatementGenerator
    {
        /// <summary>
        /// Prefix for every activity id, activity type URI and extension key built here, so
        /// changing it changes every identifier these statements send.
        /// </summary>
        private const string ANALYTICS_NAMESPACE = "http://www.learning-suite.example/mAnalytics";
        /// <summary>
        /// Keeps its default value when the three-argument constructor is used, and GetProductType
        /// is still called with that default by CreateContext and CreateProductActivity.
        /// </summary>
        private ProductType _objType;
        /// <summary>
        /// Stays null if CreateActor rejects its arguments, because that exception is logged and
        /// not rethrown.
        /// </summary>
        private Actor _objActor;
        /// <summary>
        /// Overwritten by each public call through CreateContext and read by the next
        /// GenerateStatement.
        /// </summary>
        private Context _objContext;
        /// <summary>
        /// Constructor to handle products used in the Login/Logout tracking
        /// Only create the actor
        /// </summary>
        public StatementGenerator(string strUserName, string strLoginUserURL, string strTenant)
        {
            // No product type is set here, so later calls still see the default ProductType value.
            this.CreateActor(strUserName, strLoginUserURL, strTenant);
        }
        /// <summary>
        /// Constructor to handle products that are not used for Login/Logout tracking
        /// </summary>
        public StatementGenerator(string strUserName, string strLoginUserURL, string strTenant, ProductType objType)
        {
            _objType = objType;
            this.CreateActor(strUserName, strLoginUserURL, strTenant);
        }

        public string CreateAttemptedJSON(string strProductID, string strProductTitle)
        {
            if (string.IsNullOrEmpty(strProductID) || string.IsNullOrEmpty(strProductTitle))
                throw new System.ArgumentException("Provided argument(s) are invalid");

            var objProductActivity = this.CreateProductActivity(strProductID, strProductTitle);
            this.CreateContext(strProductID);
            var objStatement = this.GenerateStatement(Verbs.Attempted, objProductActivity);
            return this.CreateReturnString(objStatement);
        }

        public string CreateTimeSpentJSON(string strProductID, string strProductTitle, string strTimeSpent, StatementVerb objVerb)
        {
            if (string.IsNullOrEmpty(strProductID) || string.IsNullOrEmpty(strProductTitle) ||
                string.IsNullOrEmpty(strTimeSpent) || objVerb == null)
                throw new System.ArgumentException("Provided argument(s) are invalid");

            var objProductActivity = this.CreateProductActivity(strProductID, strProductTitle, strTimeSpent);
            this.CreateContext(strProductID);
            // The names are compared in upper case, so any casing of the video type matches; for
            // videos the caller's verb is replaced with Watched, after the null check above has
            // already passed.
            if (ProductsViewModel.GetProductType(_objType).ToUpper().Equals(ProductType.VIDEOS.ToString().ToUpper()))
            {
                objVerb = Verbs.Watched;
            }
            var objStatement = this.GenerateStatement(objVerb, objProductActivity);
            return this.CreateReturnString(objStatement);
        }

        public string CreateLogInOutStatement(string strActivityID, string strActivityName, StatementVerb objVerb, string strLogInOut)
        {
            if (string.IsNullOrEmpty(strActivityID) || string.IsNullOrEmpty(strActivityName) || objVerb == null)
                throw new System.ArgumentException("Provided argument cannot have a null value.");

            // This compares by reference against the instances that Verbs caches in its getters,
            // so a StatementVerb built elsewhere with the same id is still rejected.
            if (objVerb != Verbs.Login && objVerb != Verbs.Logout)
                throw new System.ArgumentException("Incorrect Verb. Verb must either be for login or logout");

            // The lower-cased user type goes to both the activity and the context; if it is empty,
            // CreateContext takes its product branch instead of its login branch.
            var objActivity = this.CreateActivity(strActivityID, strActivityName, LoginVM.Instance.UserTypeInJSON.ToLower(), strLogInOut);
            this.CreateContext(strActivityID, LoginVM.Instance.UserTypeInJSON.ToLower());

            var objStatement = this.GenerateStatement(objVerb, objActivity);
            return this.CreateReturnString(objStatement);
        }

        private void CreateActor(string strUserName, string strLoginUserURL, string strTenant)
        {
            try
            {
                if (string.IsNullOrEmpty(strUserName) || string.IsNullOrEmpty(strLoginUserURL) || string.IsNullOrEmpty(strTenant))
                    throw new System.ArgumentException("Provided argument(s) are invalid");

                // For example, login URL "X" and tenant "acme" give the account home page
                // "X/tenant=acme".
                var strMemPath = strLoginUserURL + "/tenant=" + strTenant;

                var objAccount = new AgentAccount() { HomePage = strMemPath, Name = strUserName };
                _objActor = new Actor(strUserName, objAccount);
            }
            catch (Exception ex)
            {
                // The constructor still finishes after this, with _objActor left as it was.
                HandleException.ExceptionLogging(Config.LogFile, "StatementGenerator ==> CreateActor() ::: " + ex.Message, string.Empty, Config.WriteLog);
            }
        }

        private void CreateContext(string strID, string strUserType = "")
        {
            // An empty strUserType selects the product shape: with type T and id "42" the parent
            // id is the namespace + "/T/42" and its ObjectType is T; a non-empty user type gives
            // the namespace + "/42", typed by that user type.
            var strType = ProductsViewModel.GetProductType(_objType);

            var objParentActivity = new Activity()
            {
                Id = string.IsNullOrEmpty(strUserType) ? ANALYTICS_NAMESPACE + "/" + strType + "/" + strID : ANALYTICS_NAMESPACE + "/" + strID,
                ObjectType = string.IsNullOrEmpty(strUserType) ? strType : strUserType
            };
            var context = new ContextActivities()
            {
                Parent = objParentActivity
            };
            _objContext = new Context(context);
        }

        private Statement GenerateStatement(StatementVerb objVerb, Activity objActivity)
        {
            // Uses whatever context the most recent CreateContext call stored.
            return new Statement(_objActor, objVerb, objActivity, _objContext);
        }

        private Activity CreateActivity(string strActivityID, string strActivityName, string strUserType, string strLogInOut)
        {
            // The type URI joins activity id, login/logout marker and user type as path segments
            // under the namespace.
            ActivityDefinition definition = new ActivityDefinition
            {
                Type = new Uri(ANALYTICS_NAMESPACE + "/" + strActivityID + "/" + strLogInOut + "/" + strUserType),
                Name = new LanguageMap()
            };

            definition.Name.Add("en-US", strActivityName);

            // Uses the same four extension keys as product activities, but takes the user type
            // from the argument.
            var extensions = new Dictionary<Uri, Object>
            {
                {new Uri(ANALYTICS_NAMESPACE + "/UserType"), strUserType},
                {new Uri(ANALYTICS_NAMESPACE + "/AppName"), Config.ApplicationName},
                {new Uri(ANALYTICS_NAMESPACE + "/DeviceType"), Config.DeviceType},
                {new Uri(ANALYTICS_NAMESPACE + "/DeviceID"), Network.MACAddress}
            };

            definition.Extensions = extensions;
            return new Activity()
            {
                Id = ANALYTICS_NAMESPACE + "/" + strActivityID,
                Definition = definition,
                ObjectType = strUserType
            };
        }

        private Activity CreateProductActivity(string strProductID, string strProductTitle, string strTimeSpent = "")
        {
            var strType = ProductsViewModel.GetProductType(_objType);

            // The activity type depends only on the product type, while the activity id below also
            // includes the product id.
            ActivityDefinition definition = new ActivityDefinition
            {
                Type = new Uri(ANALYTICS_NAMESPACE + "/activities/" + strType),
                Name = new LanguageMap()
            };

            definition.Name.Add("en-US", strProductTitle);

            var extensions = new Dictionary<Uri, Object>
            {
                {new Uri(ANALYTICS_NAMESPACE + "/UserType"), LoginVM.Instance.UserTypeInJSON.ToLower()},
                {new Uri(ANALYTICS_NAMESPACE + "/AppName"), Config.ApplicationName},
                {new Uri(ANALYTICS_NAMESPACE + "/DeviceType"), Config.DeviceType},
                {new Uri(ANALYTICS_NAMESPACE + "/DeviceID"), Network.MACAddress}
            };

            // The time-spent extension is added only for time-spent statements; attempted
            // statements call this without it.
            if (!string.IsNullOrEmpty(strTimeSpent))
            {
                extensions.Add(new Uri(ANALYTICS_NAMESPACE + "/timeSpent"), strTimeSpent);
            }

            definition.Extensions = extensions;
            return new Activity()
            {
                Id = ANALYTICS_NAMESPACE + "/" + strType + "/" + strProductID,
                Definition = definition,
                ObjectType = strType
            };
        }

        private string CreateReturnString(Statement objStatement)
        {
            // The serialized statement is parsed back into a dynamic JSON object so that fields
            // the Statement model does not set can be added.
            string strStatement = TinCanJsonConverter.Instance.SerializeToJSON(objStatement);
            dynamic obj = JsonConvert.DeserializeObject(strStatement);
            // Assigning these properties replaces any version or timestamp the serializer already
            // wrote.
            obj.version = "1.0.0";
            // Millisecond precision with a literal Z suffix, formatted with the invariant culture
            // so the digits and separators do not change with the machine's locale.
            obj.timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

            return JsonConvert.SerializeObject(obj);
        }
    }
}
