using System.Diagnostics;

namespace PRIDABEX.Tests;

// Starts the program under mono, as a user does, with its own standard input.
public static class Pridabex
{
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/PRIDABEX.exe"));

    public static (int Code, string Output) Run(string args, string input = "")
    {
        var start = new ProcessStartInfo("mono", $"\"{Exe}\" {args}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }
}
