/*
 * Contract for objects that open, delete or run a named action on items identified by string IDs.
 */
namespace evranex.com.magic.interfaces
{
    public interface IActionableObject
    {
        void Open(string strID, string strTitle, string strObjectID);

        void Delete(string strID);

        void HandleUniqueCase(string strID, string strAction, string strEntityID, string strTitle);
    }
}
