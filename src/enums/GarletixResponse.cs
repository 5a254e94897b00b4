namespace evranex.com.magic
{
    /// <summary>The <c>Code</c> of the Garletix user check reply. (In evranex.com.magic: LoginVM uses it without importing the enums namespace.)</summary>
    public enum GarletixResponse
    {
        SUCCESS = 0,
        INCORRECT = 1,
        INCORRECTPASSWORD = 2,
        USERNOTFOUND = 3
    }
}
