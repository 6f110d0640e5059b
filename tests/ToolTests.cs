/*
 * Runs the built tool executables as child processes under mono, against throwaway temporary
 * folders, and checks their console output, the files they leave behind and their logs. Exe finds
 * a built executable anywhere under a project's bin tree. Run starts it in its own folder and
 * returns its trimmed standard output. Folder builds the input tree, and Alone copies an
 * executable into an empty folder so that no helper tool sits beside it. Each test builds its
 * input, picks or isolates an executable, runs it and then inspects the results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// 001 and 003: the built exes run under Mono, as the README starts them.
public class ToolTests
{
    /// <summary>
    /// First() throws when nothing matches, so the projects must be built before the tests run;
    /// searching all directories finds the exe whatever the build configuration subfolder is.
    /// </summary>
    static string Exe(string part, string name) => Directory.GetFiles(Path.Combine(App.Root, part, "bin"), name, SearchOption.AllDirectories).First();

    static string Run(string exe, params string[] args)
    {
        // The working directory is the exe's own folder, so anything the tool looks up beside
        // itself (BundleData, Logs, a helper exe) resolves there.
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(exe) };
        start.ArgumentList.Add(exe);
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["MONO_IOMAP"] = "all";
        using var p = Process.Start(start);
        // Standard output is read to the end before WaitForExit, so a child that fills the pipe is
        // never left blocked waiting for a reader.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    static string Folder(params string[] files)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var f in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f)));
            // Only files under bundles/good get the UnityFS header the extractor accepts; every
            // other file holds plain junk.
            File.WriteAllText(Path.Combine(dir, f), f.StartsWith("bundles/good") ? "UnityFS\0data" : "junk");
        }
        return dir;
    }

    /// <summary>A copy of the tool's exe alone, without the engine tool beside it.</summary>
    static string Alone(string exe)
    {
        // A fresh temporary directory per call means every copy starts with nothing beside it.
        var copy = Path.Combine(Directory.CreateTempSubdirectory().FullName, Path.GetFileName(exe));
        File.Copy(exe, copy);
        return copy;
    }

    [Fact]
    public void Binary2TextConvertsTopLevelFilesAndDeletesResources()
    {
        // With version 6, level0 and shared each gain a .txt dump, the .resS and .resource files
        // are deleted, and deep/skipped, two levels down, is neither dumped nor removed.
        var dir = Folder("a/level0", "a/data.resS", "a/data.resource", "a/deep/skipped", "b/shared");
        Assert.Equal("", Run(Exe("001_Binary2TextManager", "Binary2TextManager.exe"), dir, "6"));
        Assert.Equal(new[] { "a/level0", "a/level0.txt", "b/shared", "b/shared.txt", "a/deep/skipped" }.OrderBy(f => f),
            Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f)).OrderBy(f => f));
        Assert.Contains("6A 75 6E 6B", File.ReadAllText(Path.Combine(dir, "a/level0.txt")));

        // Without a folder, BundleData beside the exe: one argument is the version, none means 7.
        var exe = Exe("001_Binary2TextManager", "Binary2TextManager.exe");
        var level = Path.Combine(Path.GetDirectoryName(exe), "BundleData/c/level1");
        Directory.CreateDirectory(Path.GetDirectoryName(level));
        foreach (var args in new[] { new[] { "5" }, new string[0] })
        {
            // The input is rewritten on every pass, and each pass asserts that the dump appears
            // next to it before deleting the dump again.
            File.WriteAllText(level, "junk");
            Assert.Equal("", Run(exe, args));
            Assert.True(File.Exists(level + ".txt"));
            File.Delete(level + ".txt");
        }
        // BundleData sits beside the shared built exe, so it is removed to keep it from affecting
        // later runs.
        Directory.Delete(Path.Combine(Path.GetDirectoryName(exe), "BundleData"), true);
    }

    [Fact]
    public void Binary2TextErrors()
    {
        var exe = Exe("001_Binary2TextManager", "Binary2TextManager.exe");
        Assert.Equal("dir not exist", Run(exe, "/no/such/folder", "5"));
        // The copy made by Alone lacks the engine tool, so the run reports that tool as missing
        // instead of converting anything.
        Assert.Equal("binary2text not exist", Run(Alone(exe), Folder("a/x"), "7"));
    }

    [Fact]
    public void WebExtractCleansExtractsAndLogs()
    {
        var dir = Folder("bundles/good.unity3d", "bundles/bad.bundle", "bundles/notes.txt", "bundles/old/x", "map.csv");
        // The index column names a bundle without its extension, so the good row maps good.unity3d
        // to its original asset path in the log.
        File.WriteAllText(Path.Combine(dir, "map.csv"), "index,brpath,bname\ngood,Assets/Art,hero.prefab\n");
        var exe = Alone(Exe("003_WebExtractManager", "WebExtractManager.exe"));
        File.Copy(Path.Combine(Path.GetDirectoryName(Exe("003_WebExtractManager", "WebExtractManager.exe")), "WebExtract.exe"), Path.Combine(Path.GetDirectoryName(exe), "WebExtract.exe"));

        // Expected result: notes.txt and the old subfolder are cleaned away, good is extracted
        // into good.unity3d_data, and bad stays in place and is logged as a failure.
        Assert.Equal("", Run(exe, Path.Combine(dir, "bundles"), Path.Combine(dir, "map.csv")));

        Assert.Equal(new[] { "bad.bundle", "good.unity3d", "good.unity3d_data" }, Directory.GetFileSystemEntries(Path.Combine(dir, "bundles")).Select(Path.GetFileName).OrderBy(f => f));
        Assert.Equal("\0data", File.ReadAllText(Path.Combine(dir, "bundles/good.unity3d_data/good")));
        // Single() needs exactly one log file, which holds because each exe copy lives in its own
        // temporary folder.
        string Log(string exe) => File.ReadAllText(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(exe), "Logs/WebExtractLogs")).Single());
        foreach (var line in new[] { "Start WebExtract.", "Original File : Assets/Art/hero.prefab", "can't read or not a unity web file", "WebExtract Succeeded 1", "WebExtract Failed 1" })
            Assert.Contains(line, Log(exe));

        // A tool that writes more than the pipe holds before it exits is read while it runs.
        var loud = Alone(exe);
        var tool = Path.Combine(Path.GetDirectoryName(loud), "WebExtract.exe");
        // The script prints 200000 bytes. The run only finishes and logs a success if the manager
        // drains the tool's output while the tool is still running.
        File.WriteAllText(tool, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Run(loud, Folder("x"), Path.Combine(dir, "map.csv"));
        Assert.Contains("WebExtract Succeeded 1", Log(loud));
    }

    [Fact]
    public void WebExtractErrorCodes()
    {
        var exe = Exe("003_WebExtractManager", "WebExtractManager.exe");
        // The codes checked here: three arguments give 101, a missing folder gives 102, and a
        // missing WebExtract.exe beside the exe gives 103.
        Assert.Equal("101", Run(exe, "a", "b", "c"));
        Assert.Equal("102", Run(exe, "/no/such/folder", "map.csv"));
        Assert.Equal("103", Run(Alone(exe), Folder("x"), "map.csv"));

        // With no success, the run stops once half the cores (at least one) times 50 runs failed.
        var limit = Math.Max(1, Environment.ProcessorCount / 2) * 50;
        var dir = Folder(Enumerable.Range(0, limit).Select(i => "bad" + i).ToArray());
        Assert.EndsWith("304", Run(exe, dir, Path.Combine(dir, "none.csv")));
    }
}
