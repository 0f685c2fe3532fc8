/*
 * Holds one station's fields as public mutable fields with no logic; nListeners and bOnline stay 0
 * and false until set.
 */
namespace Broadcaster
{
    /* станция пользователя из ответа get_user_channels */
    public class VZStation
    {
        public string strID;
        public string strTitle;
        public string strLang;
        public int nListeners;
        public string strLogoURL;
        public string strMark;
        public bool bOnline;
        public string strDesc;
    }
}
