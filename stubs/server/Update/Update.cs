// Stand-in for the program's installer that the service offers at /update/Update.exe. Its product
// version is the "version" of data/data.json; it installs nothing and says so.
using System;
using System.Reflection;

[assembly: AssemblyVersion("2.0.0.0")]
[assembly: AssemblyFileVersion("2.0.0.0")]
[assembly: AssemblyInformationalVersion("2.0.0.0")]
[assembly: AssemblyProduct("Broadcaster")]

static class Update
{
    static void Main()
    {
        Console.WriteLine("Broadcaster update 2.0.0.0: nothing to install (stand-in installer)");
    }
}
