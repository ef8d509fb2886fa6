// Stand-in for a software installer served by the download site (no real installer can be had
// here): a managed program, which Mono runs when the assistant installs it. It takes a second, as
// an install would, appends its own file name to installs.log in its folder, and exits with the
// number its name ends in after the last "-" (setup-3.exe exits with 3), otherwise with 0.
//   mcs -out:DIR/setup.exe stubs/Installer/Setup.cs
using System.IO;
using System.Threading;

static class Setup
{
    static int Main()
    {
        string self = typeof(Setup).Assembly.Location;
        string name = Path.GetFileNameWithoutExtension(self);
        Thread.Sleep(1000);
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "installs.log"), Path.GetFileName(self) + "\n");
        int code;
        return int.TryParse(name.Substring(name.LastIndexOf('-') + 1), out code) ? code : 0;
    }
}
