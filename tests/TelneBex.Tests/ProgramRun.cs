using System.Diagnostics;
using System.Text.Json;

namespace TelneBex.Tests;

/// <summary>
/// Runs one of the built programs as it is started for real: a request on stdin, JSON on stdout.
/// </summary>
internal static class ProgramRun
{
    public static (int ExitCode, JsonElement Output) Run(string assemblyName, string input, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        _ = error.Result;
        return (process.ExitCode, output.Length == 0 ? default : JsonDocument.Parse(output).RootElement.Clone());
    }
}
