using System.Diagnostics;

namespace PRIDABEX.Tests;

// A temporary USB_KEYS folder of key images, in which the program is started under mono, as a user starts it,
// with its own standard input.
public sealed class UsbKeys : IDisposable
{
    /// <summary>
    /// Climbs four levels from the test output to the repository root; the Debug net48 build must
    /// exist there.
    /// </summary>
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/PRIDABEX.exe"));

    public string Folder { get; } = Directory.CreateTempSubdirectory("pridabex").FullName;

    // A sparse image attached as drive letter:
    public string Attach(char letter, long size)
    {
        string image = Path.Combine(Folder, letter + ".img");
        using (var file = File.Create(image))
        {
            // SetLength without writing leaves every byte reading as zero.
            file.SetLength(size);
        }
        return image;
    }

    public static byte[] ReadBytes(string image, long offset, int count)
    {
        byte[] bytes = new byte[count];
        using (var file = File.OpenRead(image))
        {
            file.Position = offset;
            // ReadExactly throws EndOfStreamException if the image ends before count bytes.
            file.ReadExactly(bytes);
        }
        return bytes;
    }

    public (int Code, string Output) Run(string args, string input = "")
    {
        var start = new ProcessStartInfo("mono", $"\"{Exe}\" {args}")
        {
            WorkingDirectory = Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["USB_KEYS"] = Folder;
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        // Closing standard input gives the program end of input, so a read from it does not wait.
        process.StandardInput.Close();
        // Standard error is drained asynchronously while standard output is read, so a full pipe
        // on either cannot stall the child.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
