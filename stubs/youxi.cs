// Stand-in for the game client (not the real game): records in youxi.log beside itself that it
// started and the working directory it got, then exits. Built with mcs as youxi.exe.
using System;
using System.IO;

static class Youxi
{
    static void Main()
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "youxi.log"),
            "started in " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
