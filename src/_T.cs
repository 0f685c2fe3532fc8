/*
 * Translates interface strings. Get returns the Russian text only when AI.GetLang() returns
 * exactly "RUSSIAN" and the key is in the table. In every other case it returns the argument
 * unchanged, including null or an unknown key. With that language, Get("Stop") gives "Стоп", but
 * Get("stop") gives "stop", because the lookup uses the default case-sensitive comparer.
 */
using System.Collections.Generic;

namespace Broadcaster
{
    /* перевод строк интерфейса: русский текст при русской локали, иначе строка как есть */
    public static class _T
    {
        /// <summary>
        /// Keys must match the callers' strings character for character, including spaces and
        /// punctuation such as the trailing ": " in one entry. A duplicated key makes the
        /// initializer's Add throw when the class is first used.
        /// </summary>
        private static readonly Dictionary<string, string> dictRussian = new Dictionary<string, string>
        {
            { "Broadcaster", "Транслятор" },
            { "Backward", "Назад" },
            { "Replase account", "Сменить аккаунт" },
            { "Replase station", "Сменить станцию" },
            { "Open Log", "Открыть журнал" },
            { "Log", "Журнал" },
            { "Close program", "Закрыть программу" },
            { "About the program", "О программе" },
            { "Version", "Версия" },
            { "Update the program", "Обновить программу" },
            { "Listen to radio", "Слушать радио" },
            { "An update is available", "Доступно обновление" },
            { "A new version is available : ", "Доступна новая версия : " },
            { "An update is available, install", "Доступно обновление, установить?" },
            { "Failed to download the file", "Не удалось скачать файл" },
            { "Information", "Информация" },
            { "Close Program?", "Закрыть программу?" },
            { "Log in", "Вход" },
            { "Login", "Логин" },
            { "Password", "Пароль" },
            { "Enter your login", "Введите логин" },
            { "Enter your password", "Введите пароль" },
            { "Wrong login or password", "Неверный логин или пароль" },
            { "Logging in...", "Вход..." },
            { "Select a station to broadcast", "Выберите станцию для трансляции" },
            { "Loading stations", "Загрузка станций" },
            { "Stream name", "Название потока" },
            { "Volume", "Громкость" },
            { "Start", "Старт" },
            { "Stop", "Стоп" },
            { "Microphone access error", "Ошибка доступа к микрофону" },
            { "The connection is broken", "Соединение разорвано" },
            { "Reconnecting in", "Переподключение через" },
            { "Reconnecting", "Переподключение" },
            { "second", "секунду" },
            { "seconds", "секунд" },
            { "Wrong answer from server", "Неверный ответ сервера" },
            { "Station not found", "Станция не найдена" },
            { "Not logged in", "Вход не выполнен" },
            { "Radio stations", "Радиостанции" },
            { "Loading...", "Загрузка..." },
            { "Listening to this station is limited", "Прослушивание станции ограничено" },
            { "The station is offline", "Станция не в эфире" },
        };

        public static string Get(string strText)
        {
            string strRussian;
            // The null check comes before TryGetValue, which throws on a null key. AI.GetLang() is
            // evaluated on every call.
            if (AI.GetLang() == "RUSSIAN" && strText != null && dictRussian.TryGetValue(strText, out strRussian))
                return strRussian;
            return strText;
        }
    }
}
