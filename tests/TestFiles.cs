using System.Diagnostics;
using System.IO;

static class TestFiles
{
    // Sets the run bit, which a script or a copied program needs here to be started.
    public static void MakeExecutable(string path)
    {
        Process.Start("chmod", "+x " + path).WaitForExit();
    }

    // Starts a copy of sleep under a name of its own, so that this is the only process of that name.
    public static Process StartNamed(string dir, string name)
    {
        string exe = Path.Combine(dir, name);
        File.Copy("/bin/sleep", exe);
        MakeExecutable(exe);
        return Process.Start(exe, "30");
    }
}
