/*
 * Plain holder of the signed-in user's login, password, names, title, GUID and UserType, with no
 * logic.
 */
using evranex.com.magic.enums;

namespace evranex.com.magic.vo
{
    /// <summary>The signed-in user.</summary>
    public class User
    {
        public string LoginID { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Title { get; set; }
        public string GUID { get; set; }
        public UserType Type { get; set; }
    }
}
