/*
 * starts the stub server as a child dotnet process on a loopback port, waits until that port
 * accepts connections, and kills the process on Dispose. xUnit shares one instance across the
 * "server" collection, and the assembly attribute turns off parallel tests, so tests touching the
 * shared settings and registry run one at a time. The public constructor points the program's
 * settings at the server; WithData starts a further server that leaves settings alone, and
 * Ui.WithHost switches the host for a single step. Ui pumps WinForms messages, reaches private
 * members by reflection, writes registry login state and opens and closes the main form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Broadcaster.Tests
{
    /* the stub server (stubs/server) on a free loopback port, with the program's settings pointed at it */
    public sealed class StubServer : IDisposable
    {
        /// <summary>
        /// computed once, when the type is first used, by walking up from the test assembly's
        /// folder.
        /// </summary>
        public static readonly string strRepo = FindRepo();
        public readonly string strHost;
        /// <summary>
        /// a new folder name for each instance; it is passed as --recordings but not created here.
        /// </summary>
        public readonly string strRecordings = Path.Combine(Path.GetTempPath(), "broadcaster-rec-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        /// <summary>
        /// the settings are written only after the private constructor returns, which is after the
        /// server accepts connections.
        /// </summary>
        public StubServer() : this(null)
        {
            Properties.Settings.Default["AppName"] = "VBroadcasterTest";
            Properties.Settings.Default["BetaTalnotraHost"] = strHost;
        }

        /* a second server reading data.json, with one text replaced, from a folder that holds no logos or streams */
        public static StubServer WithData(string strFrom, string strTo)
        {
            string strData = Path.Combine(Path.GetTempPath(), "broadcaster-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strData);
            string strJson = File.ReadAllText(Path.Combine(strRepo, "stubs", "server", "data", "data.json"));
            // Replace swaps every occurrence; if strFrom is absent the copy matches the original.
            File.WriteAllText(Path.Combine(strData, "data.json"), strJson.Replace(strFrom, strTo));
            return new StubServer(strData);
        }

        private StubServer(string strDataDir)
        {
            // port 0 lets the operating system pick a free port, which is read back and released
            // so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            strHost = "127.0.0.1:" + nPort;
            string strArgs = "\"" + Path.Combine(strRepo, "stubs", "server", "bin", "Debug", "net10.0", "server.dll") + "\" --urls http://" + strHost
                + " --recordings \"" + strRecordings + "\"" + (strDataDir != null ? " --data \"" + strDataDir + "\"" : "");
            process = Process.Start(new ProcessStartInfo("dotnet", strArgs) { UseShellExecute = false });
            // 200 tries with a 100 ms sleep after each failure give roughly 20 seconds before the
            // exception.
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    // a successful connect shows the server is listening; the client is closed at
                    // once.
                    new TcpClient("127.0.0.1", nPort).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("the stub server did not start");
        }

        public void Dispose()
        {
            process.Kill();
        }

        private static string FindRepo()
        {
            string strDir = Path.GetDirectoryName(typeof(StubServer).Assembly.Location);
            while (!File.Exists(Path.Combine(strDir, "Broadcaster.csproj")))
                strDir = Path.GetDirectoryName(strDir.TrimEnd(Path.DirectorySeparatorChar));
            return strDir;
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<StubServer>
    {
    }

    /* helpers for driving the screens as the program joins them */
    public static class Ui
    {
        public const string strLogin = "demo";
        public const string strPassword = "demo123";

        /* pumps the UI messages until done() or the timeout */
        public static bool Pump(Func<bool> done, int nSeconds = 20)
        {
            var sw = Stopwatch.StartNew();
            // the final done() call lets a condition met on the last pass count; with done always
            // false, as in Close, it just processes messages for nSeconds.
            while (!done() && sw.Elapsed.TotalSeconds < nSeconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        /* runs a step with the program's settings pointed at another host */
        public static void WithHost(string strHost, Action step)
        {
            // the old value is put back in finally, so a step that throws still leaves the
            // settings as they were.
            object strOld = Properties.Settings.Default["BetaTalnotraHost"];
            Properties.Settings.Default["BetaTalnotraHost"] = strHost;
            try
            {
                step();
            }
            finally
            {
                Properties.Settings.Default["BetaTalnotraHost"] = strOld;
            }
        }

        public static T Field<T>(object target, string strName)
        {
            // finds a public or non-public instance field by exact name; the stored value must
            // cast to T.
            return (T)target.GetType().GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        public static void Call(object target, string strName, params object[] args)
        {
            target.GetType().GetMethod(strName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        /* the registry as a saved login (or none) leaves it */
        public static void SaveState(string strLogin, string strPassword, bool bStationSelected = false, bool bBroadcastStarted = false)
        {
            AI.SetRegValue("login", strLogin);
            // an empty password is written as empty rather than passed through AI.Hash.
            AI.SetRegValue("password", strPassword == "" ? "" : AI.Hash(strPassword));
            AI.SetRegValue("stationSelected", bStationSelected ? "true" : "false");
            AI.SetRegValue("BroadcastStarted", bBroadcastStarted ? "true" : "false");
            AI.SetLoginAndPassword("", "");
        }

        public static MainForm Open()
        {
            var form = new MainForm();
            form.Show();
            return form;
        }

        public static void Close(MainForm form)
        {
            // the station and radio forms are shut down and a second of messages is pumped before
            // the form is disposed.
            Field<BroadcastForm>(form, "bcForm").DisconnectStation(true);
            Field<ListRadio>(form, "listRadio").DeleteFormsRadio();
            Pump(() => false, 1);
            form.Dispose();
        }
    }
}
