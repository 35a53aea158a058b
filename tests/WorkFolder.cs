using System;
using System.Diagnostics;
using System.IO;

// A temporary working folder holding the stand-in models, where a built program runs as its users
// run it: both programs write their files into the folder they run in.
public sealed class WorkFolder : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("program-tests-").FullName;

    public WorkFolder() => StandInModels.Main(new[] { Dir });

    public string PathOf(string name) => Path.Combine(Dir, name);

    public (int ExitCode, string Errors) Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        _ = process.StandardOutput.ReadToEndAsync();
        string errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, errors);
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
