/*
 * Keeps process-wide login, password and broadcast-state strings in static fields, hashes strings,
 * reports the UI language, and stores string settings under a per-application key in the current
 * user's Software registry hive. Getters return empty strings until the matching setter runs, and
 * both registry methods create the application key before using it.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.Linq;
using System.Security.Cryptography;


namespace Broadcaster {
    public class AI {
        /* класс необходимых функций приложения */

        protected static string strLogin = "";
        protected static string strPassword = "";
        protected static string strBroadcastStarted = "";

        /* возвращется локаль */
        public static string GetLang() {
            // Only the exact name "ru-RU" yields RUSSIAN; any other culture, other Russian ones
            // included, yields ENGLISH.
            if (System.Globalization.CultureInfo.CurrentCulture.ToString() == "ru-RU")
                return "RUSSIAN";
            else
                return "ENGLISH";
        }
        /* шифрует строку md5 кодом + некоторые изменения */
        public static string Hash(string strData) {
            MD5 md5Hasher = MD5.Create();
            byte[] data = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(strData));

            StringBuilder sBuilder = new StringBuilder();

            // Produces 32 lowercase hex characters, two per digest byte.
            for (int i = 0; i < data.Length; i++) {
                sBuilder.Append(data[i].ToString("x2"));
            }

            string strRes = sBuilder.ToString();

            // Windows overlap: step j rewrites characters j and j+1, then step j+1 reads the
            // rewritten j+1, so changes chain along the string. For pair "00": 0 ^ 0x9c = 0x9c;
            // (0x9c << 5) & 0xff = 0x80; 0x9c >> 3 = 0x13; 0x80 | 0x13 = 0x93, giving "93".
            for (int j = 0; j < 31; ++j) {
                string s1 = string.Format("{0:x}", ((Convert.ToInt32(strRes[j] + "" + strRes[j + 1], 16) ^ 0x9c) << 5 & 0xff | ((Convert.ToInt32(strRes[j] + "" + strRes[j + 1], 16) ^ 0x9c) >> 3 & 0xff)));
                // Padding keeps each replacement two characters so the string stays 32 long and
                // later indexes stay aligned.
                if (s1.Length == 1)
                    s1 = "0" + s1;
                strRes = strRes.Substring(0, j) + s1 + strRes.Substring(j + 2);
            }

            return strRes;
        }
        /* возвращает логин */
        public static string GetLogin() {
            return strLogin;
        }
        /* возвращает пароль */
        public static string GetPassword() {
            return strPassword;
        }
        /* возвращает, начато ли трансляция */
        public static string GetBroadcastStarted() {
            return strBroadcastStarted;
        }
        /* устанавливает логин и пароль */
        public static void SetLoginAndPassword(string sLogin, string sPassword) {
            strLogin = sLogin;
            strPassword = sPassword;
        }
        /* устанавливает, начато ли трансляция */
        public static void SetBroadcastStarted(string sBroadcastStarted) {
            strBroadcastStarted = sBroadcastStarted;
        }

        /* Функции для чтения/записи в реестр */
        /* устанавливает значение в редактор реестра */
        public static void SetRegValue(string strName, string strValue) {
            using (RegistryKey _rk = Registry.CurrentUser.OpenSubKey("Software", true)) {
                // Creating first ensures the subkey exists, since OpenSubKey returns null for a
                // missing key.
                _rk.CreateSubKey(Properties.Settings.Default.AppName).Close();
                using (RegistryKey _app = _rk.OpenSubKey(Properties.Settings.Default.AppName, true))
                    _app.SetValue(strName, strValue);
            }
        }
        /* возвращает значение из редактора реестра */
        public static string GetRegValue(string strName) {
            using (RegistryKey _software = Registry.CurrentUser.OpenSubKey("Software", true)) {
                _software.CreateSubKey(Properties.Settings.Default.AppName).Close();
                using (RegistryKey _rk = _software.OpenSubKey(Properties.Settings.Default.AppName, true)) {
                    try {
                        // GetValueKind throws when the value is absent, which the catch turns into
                        // null, as it does for any non-string value.
                        if(_rk.GetValueKind(strName) != RegistryValueKind.String)
                            return null;
                    }
                    catch {
                        return null;
                    }

                    return (string)_rk.GetValue(strName);
                }
            }
        }
    }
}
