// Starts the host example as its own process, the way a user does, in a fresh BepInEx folder.
using System;
using System.Diagnostics;
using System.IO;

static class Runs
{
    public const string Cfg = "io.github.garlero.thirdacolyte.cfg";

    /// <summary>A new BepInEx folder whose .cfg begins with the given lines.</summary>
    public static string Root(string cfg = "")
    {
        string root = Directory.CreateTempSubdirectory("thirdacolyte-").FullName;
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "config")).FullName, Cfg), cfg);
        return root;
    }

    /// <summary>Runs the host example on the folder with the keys typed on its input; its log.</summary>
    public static string Host(string root, string keys = "", params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        foreach (string arg in new[] { "--root", root, "--seconds", "90" }) start.ArgumentList.Add(arg);
        using Process host = Process.Start(start);
        host.StandardInput.Write(keys);
        host.StandardInput.Close();
        string log = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return log;
    }

    public static string Settings(string root) => File.ReadAllText(Path.Combine(root, "config", Cfg));
}
