/*
 * Runs PowerShell as the dotnet pwsh tool from the repository root, found by walking up to the
 * solution file. One test parses every script under src and prints parse errors plus the
 * constructs it flags as not Windows PowerShell 5.1 style: ternaries, pipeline chains,
 * null-coalescing, and ConvertTo-Json without an explicit depth. Another test pipes Controls,
 * Policy and PolicyTests, concatenated, into pwsh and expects the policy self-test to report a
 * pass.
 */
using System.Diagnostics;
using Xunit;

namespace DriverPilot.UnitTests;

/// <summary>The Windows scripts, checked with the PowerShell tool of the manifest (pwsh): parsed, and pure parts run.</summary>
public class ScriptTests
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);

    /// <summary>
    /// Recurses upward and stops at the first directory that contains DriverPilot.slnx.
    /// </summary>
    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "DriverPilot.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);

    internal static (int Exit, string Output) Pwsh(string command, string? input = null)
    {
        // pwsh is launched as a dotnet tool command, with all three standard streams redirected.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var arg in new[] { "pwsh", "-NoProfile", "-NonInteractive", "-Command", command }) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Closing stdin after writing lets a script that reads input to the end finish.
        process.StandardInput.Write(input ?? "");
        process.StandardInput.Close();
        // Stderr is read asynchronously while stdout is read synchronously, so neither pipe can
        // fill and block the child; both outputs are returned together.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    [Fact]
    public void EveryScriptParsesAsWindowsPowerShell51()
    {
        var (exit, output) = Pwsh("""
            $files = @(Get-ChildItem src -Recurse -Filter *.ps1)
            if ($files.Count -lt 2) { throw 'no scripts found' }
            foreach ($f in $files) {
              $tokens = $null; $errors = $null
              $ast = [System.Management.Automation.Language.Parser]::ParseFile($f.FullName, [ref]$tokens, [ref]$errors)
              foreach ($e in $errors) { "$($f.Name):$($e.Extent.StartLineNumber): $($e.Message)" }
              $newer = $ast.FindAll({ param($n) $n -is [System.Management.Automation.Language.TernaryExpressionAst] -or $n -is [System.Management.Automation.Language.PipelineChainAst] -or
                ($n -is [System.Management.Automation.Language.BinaryExpressionAst] -and $n.Operator -eq 'QuestionQuestion') -or
                ($n -is [System.Management.Automation.Language.CommandAst] -and $n.GetCommandName() -eq 'ConvertTo-Json' -and -not ($n.CommandElements | Where-Object { "$_" -eq '-Depth' })) }, $true)
              foreach ($n in $newer) { "$($f.Name):$($n.Extent.StartLineNumber): not Windows PowerShell 5.1 style: $($n.Extent.Text)" }
            }
            """);
        // The test passes only when the exit code is 0 and there is no output, because every
        // problem found is printed as a line.
        Assert.True(exit == 0 && output.Trim().Length == 0, output);
    }

    [Fact]
    public void PolicyChecksPassAsTheAppComposesThem()
    {
        string Script(string name) => File.ReadAllText(Path.Combine(Root, "src", "Scripts", name + ".ps1"));
        // The combined script arrives on stdin and is dot-sourced as one script block, with UTF-8
        // for both input and output and every error made terminating.
        var (exit, output) = Pwsh("""
            [Console]::InputEncoding=[System.Text.UTF8Encoding]::new($false); [Console]::OutputEncoding=[System.Text.Encoding]::UTF8; $ErrorActionPreference='Stop';
            . ([scriptblock]::Create([Console]::In.ReadToEnd()))
            """, Script("Controls") + "\n" + Script("Policy") + "\n" + Script("PolicyTests"));
        Assert.True(exit == 0, output);
        // Success is read from the trimmed output starting with the PASS line.
        Assert.StartsWith("PASS: Autopilot-Regeln", output.Trim());
    }
}
