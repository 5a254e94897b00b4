/*
 * Names the numeric sign-in reply codes: 200 for success, codes in the 3000s, 10000 and 11001.
 */
namespace evranex.com.magic.enums
{
    /// <summary>The <c>code</c> of the server's sign-in reply.</summary>
    public enum WebServiceResponseCodes
    {
        Success = 200,
        InvalidData = 3001,
        InvalidAccount = 3002,
        InvalidPartnerInfo = 3003,
        WrongPassword = 3004,
        COPPA_Compliant = 3005,
        RefreshSession = 10000,
        CampionErrortWrongUserAccount = 11001
    }
}
