using evranex.com.magic.enums;

namespace evranex.com.magic.constants
{
    /// <summary>Messages for the error codes the program reports to the user.</summary>
    public static class Errors
    {
        /// <summary>Error codes with a message of their own.</summary>
        public enum ErrorCodes
        {
            /// <summary>The server gave no usable reply.</summary>
            NO_RESPONSE = 12
        }

        /// <summary>The message for the code, after the prefix (e.g. "COD500: "); learners are sent to their teacher, others to support.</summary>
        public static string GetMessage(int iCode, string strPrefix, UserType objUserType)
        {
            string strMessage = iCode == (int)ErrorCodes.NO_RESPONSE
                ? "The server did not respond. Please check your internet connection and try again."
                : "Something went wrong. Please try again.";

            bool bLearner = objUserType == UserType.Student || objUserType == UserType.Sponsored || objUserType == UserType.INDIVIDUAL_LEARNER;
            return strPrefix + strMessage + (bLearner ? " If the problem persists, please contact your teacher." : " If the problem persists, please contact support.");
        }
    }
}
