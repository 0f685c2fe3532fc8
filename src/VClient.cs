/*
 * Sends HTTP GET calls to a remote "mapp-listener" endpoint and reports each outcome through
 * optional callbacks. Each operation method builds a query string and passes it to Request, either
 * directly or through AuthRequest, which adds the stored login and password from AI. Request
 * downloads the body and parses it as JSON. When the "result" field equals "OK", it passes the raw
 * text to fnOK; otherwise it passes an error text to fnFail. The base URL is fixed when the object
 * is built.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Broadcaster
{
    public class VClient
    {
        private string strTalnotraServer;

        string Host = Broadcaster.Properties.Settings.Default.BetaTalnotraHost;

        public VClient(string strProtocol)
        {
            strTalnotraServer = strProtocol + "://" + Host + "/";
        }

        /// <summary>
        /// Because this is async void, callers cannot await it, so results arrive only through the
        /// callbacks, and their bool return values are ignored.
        /// </summary>
        public async void Request(string strFunction, string strParams, Func<string, bool> fnOK = null, Func<string, bool> fnFail = null)
        {
            // A response larger than 100000 bytes makes GetByteArrayAsync throw, which lands in
            // the catch and reaches fnFail as the exception message.
            using var httpClient = new System.Net.Http.HttpClient { MaxResponseContentBufferSize = 100000 };
            // "id=5" becomes "?id=5"; empty params add no "?" at all.
            if (strParams != "")
                strParams = "?" + strParams;
            byte[] data;
            try
            {
                data = await httpClient.GetByteArrayAsync(strTalnotraServer + "mapp-listener/" + strFunction + strParams);
            }
            catch (Exception e)
            {
                fnFail?.Invoke(e.Message);
                return;
            }
            var strResponse = Encoding.UTF8.GetString(data);

            
            dynamic response = null;
            try
            {
                response = JsonConvert.DeserializeObject(strResponse);
            }
            catch (Exception)
            {
                if (response != null && response.result != null)
                {
                    fnFail.Invoke(response.result);
                    return;
                }
                var strError = AI.GetLang() == "RUSSIAN" ? "Неверный ответ сервера" : "Wrong answer from server";
                fnFail?.Invoke(strError + " " + strResponse);
                return;
            }

            // JSON "null" or an object without a result field is reported as a wrong answer, with
            // the raw body appended.
            if (response == null || response.result == null)
            {
                var strError = AI.GetLang() == "RUSSIAN" ? "Неверный ответ сервера" : "Wrong answer from server";
                fnFail?.Invoke(strError + " " + strResponse);
                return;
            }

            // Success is only the exact string "OK"; fnOK gets the whole raw body, so the caller
            // parses its own fields.
            if (response.result == "OK")
            {
                fnOK?.Invoke(strResponse);
            }
            else
            {
                fnFail?.Invoke((string)response.result);
            }
        }

        /// <summary>
        /// Credentials go after any caller params: "id=5" becomes "id=5&amp;login=…&amp;pw=…",
        /// while empty params give just "login=…&amp;pw=…".
        /// </summary>
        public void AuthRequest(string strFunction, string strParams, Func<string, bool> fnOK = null, Func<string, bool> fnFail = null)
        {
            if (strParams != "")
                strParams += "&";
            strParams += "login=" + Uri.EscapeDataString(AI.GetLogin()) + "&pw=" + Uri.EscapeDataString(AI.GetPassword());
            Request(strFunction, strParams, fnOK, fnFail);
        }

        /// <summary>
        /// Uses the credentials passed in rather than the stored ones, and adds the current
        /// language.
        /// </summary>
        public void GetAuthInfo(string strLogin, string strPass, Func<string, bool> fnOK = null, Func<string, bool> fnFail = null)
        {
            Request("get_auth_info", "login=" + Uri.EscapeDataString(strLogin) + "&pw=" + Uri.EscapeDataString(strPass) + "&lang=" + AI.GetLang(), fnOK, fnFail);
        }

        public void GetUserChannels(Func<string, bool> fnOK = null, Func<string, bool> fnFail = null)
        {
            AuthRequest("get_user_channels", "", fnOK, fnFail);
        }

        public void GetChannelParams(string strChannelID, Func<string, bool> fnOK = null, Func<string, bool> fnFail = null)
        {
            Request("get_channel_params", "id=" + strChannelID + "&lang=" + AI.GetLang(), fnOK, fnFail);
        }

        public void GetChannelsInfo(string strChannelIDs, Func<string, bool> fnOK = null, Func<string, bool> fnFail = null)
        {
            // strChannelIDs is inserted as given, so the caller supplies its list format.
            Request("get_channels_info", "id_list=" + strChannelIDs, fnOK, fnFail);
        }

        public void MediaLogin(string strChannelID, string strSalt, Func<string, bool> fnOK = null, Func<string, bool> fnFail = null)
        {
            // Channel id and salt come before the stored credentials.
            string strParams = "id=" + strChannelID + "&salt=" + strSalt + "&login=" + Uri.EscapeDataString(AI.GetLogin()) + "&pw=" + Uri.EscapeDataString(AI.GetPassword());
            Request("media_login", strParams, fnOK, fnFail);
        }

        public void CheckAppVersion(string strVersion, Func<string, bool> fnOK = null, Func<string, bool> fnFail = null)
        {
            string strParams = "app_type=win_broadcaster&version=" + strVersion;
            Request("check_app_version", strParams, fnOK, fnFail);
        }

        public void GetListRadio(int Position, int GenreId, int Count, Func<string, bool> fnOK = null, Func<string, bool> fnFail = null)
        {
            // Position and count choose a window of channels within the genre.
            string strParams = "position=" + Position + "&count="+ Count + "&genre_id="+ GenreId + "&lang=RUSSIAN";
            Request("get_channels", strParams, fnOK, fnFail);
        }
    }
}
