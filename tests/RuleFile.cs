using System.Diagnostics;
using System.Text;

namespace Hnc.Tests;

/// <summary>
/// Writes rule files as the front end records them (shared/RULES.md) and runs the built
/// generator on them, one process per run.
/// </summary>
static class RuleFile
{
    /// <summary>Op3 up to Op15 through the plain rules.</summary>
    public const string Up = "121 117 114 111 106 103 101 99 97 95 93 90";
    /// <summary>An identifier read, up to Op15.</summary>
    public const string Id = "134 130 126 " + Up;
    /// <summary>A one-argument call of an identifier (trace(x)) as a statement.</summary>
    public const string Trace = "134 " + Id + " 142 141 131 126 " + Up + " 78 172";

    static RuleFile() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Identifiers and strings are given in order of use; they are written in reverse.
    /// </summary>
    public static void Write(string path, string rules, string identifiers, params string[] strings)
    {
        using var w = new BinaryWriter(File.Create(path));
        var numbers = rules.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        w.Write(numbers.Length);
        foreach (var n in numbers) w.Write(int.Parse(n));
        foreach (var block in new[] { identifiers.Split(' ', StringSplitOptions.RemoveEmptyEntries), strings })
        {
            w.Write(block.Length);
            foreach (var s in block.Reverse())
            {
                var bytes = Encoding.GetEncoding(1251).GetBytes(s);
                w.Write(bytes.Length);
                w.Write(bytes);
            }
        }
    }

    /// <summary>The exit code of the last run.</summary>
    public static int ExitCode { get; private set; }

    /// <summary>Runs the generator in dir; returns what it printed.</summary>
    public static string Run(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Hnc.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        ExitCode = p.ExitCode;
        return output;
    }

    /// <summary>Writes the rule file name.rules in dir and compiles it to name.asm there.</summary>
    public static string Compile(string dir, string name, string rules, string identifiers, string[] strings, params string[] libraries)
    {
        Write(Path.Combine(dir, name + ".rules"), rules, identifiers, strings);
        Run(dir, new[] { name + ".rules", name + ".asm" }.Concat(libraries).ToArray());
        return File.ReadAllText(Path.Combine(dir, name + ".asm"));
    }

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "hnc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
