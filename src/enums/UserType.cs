namespace evranex.com.magic.enums
{
    /// <summary>Kind of signed-in user, mapped by LoginVM from the server's user type.</summary>
    public enum UserType
    {
        Student,
        Guest,
        Sponsored,
        INDIVIDUAL_LEARNER,
        INDIVIDUAL_USER,
        IND_USER,
        SCHOOL_ADMIN,
        DISTRICT_ADMIN,
        SUPER_PUBLISHER,
        ANONYMOUS_USER
    }
}
