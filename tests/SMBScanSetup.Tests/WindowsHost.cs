using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SMBScanSetup.Tests;

/// <summary>
/// Points the program at the Windows host stand-in in stubs/ with everything it keeps in one
/// temporary folder: HOME and its Desktop (Mono reads XDG_DESKTOP_DIR at each call, HOME only
/// once), Mono's registry and the stand-in's state file. Mono reads MONO_REGISTRY_PATH once, so
/// this runs before any test touches the registry.
/// </summary>
internal static class WindowsHost
{
    private const string MarkerPath = @"SOFTWARE\PellalixCopyCenter\CopierScan\SMB";

    private static readonly string Root =
        Path.Combine(Path.GetTempPath(), "smbscan-tests-" + Process.GetCurrentProcess().Id);

    public static readonly string ScanFolder = Path.Combine(Root, "home", "Desktop", "Scan");

    public static readonly string Account = Environment.MachineName + @"\ScannerSMB";

    static WindowsHost()
    {
        string stubs = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs")))
            stubs = Path.GetDirectoryName(stubs)!;
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.GetDirectoryName(ScanFolder));
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        Environment.SetEnvironmentVariable("WINDOWS_STANDIN_STATE", Path.Combine(Root, "state.json"));
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(stubs, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>A stock machine: no marker, no stand-in state, no scan folder.</summary>
    public static void Reset()
    {
        Registry.LocalMachine.DeleteSubKeyTree(MarkerPath, throwOnMissingSubKey: false);
        File.Delete(Path.Combine(Root, "state.json"));
        if (Directory.Exists(Path.Combine(Root, "home")))
            Directory.Delete(Path.Combine(Root, "home"), recursive: true);
    }

    public static string? MarkerValue(string name)
    {
        using var marker = Registry.LocalMachine.OpenSubKey(MarkerPath);
        return marker?.GetValue(name)?.ToString();
    }

    public static void SetMarkerValue(string name, string value)
    {
        using var marker = Registry.LocalMachine.CreateSubKey(MarkerPath);
        marker.SetValue(name, value);
    }

    /// <summary>Runs a stand-in program as an administrator would by hand.</summary>
    public static (int ExitCode, string Output) Run(string fileName, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public static string PowerShell(string command) =>
        Run("powershell.exe", "-NoProfile -Command \"" + command + "\"").Output.Trim();

    public static bool UserExists() => Run("net.exe", "user ScannerSMB").ExitCode == 0;

    public static string UserPassword() =>
        PowerShell("(Read-StandInState).Users | Where-Object Name -eq ScannerSMB | ForEach-Object Password");

    public static string UserSid() => PowerShell("(Get-LocalUser -Name ScannerSMB).SID.Value");

    public static string SharePath() =>
        PowerShell("Get-SmbShare -Name Scan -ErrorAction SilentlyContinue | ForEach-Object Path");

    public static string ShareAccess() =>
        PowerShell("Get-SmbShareAccess -Name Scan -ErrorAction SilentlyContinue | " +
            "ForEach-Object { $_.AccountName + '|' + $_.AccessRight }");

    public static bool RuleExists() =>
        PowerShell("Get-NetFirewallRule -DisplayName 'Copier SMB Scan TCP 445' -ErrorAction SilentlyContinue") != "";

    public static string Acl(string folder) => Run("icacls.exe", "\"" + folder + "\"").Output;

    public static void AddRule() =>
        Run("netsh.exe", "advfirewall firewall add rule name=\"Copier SMB Scan TCP 445\" dir=in action=allow " +
            "protocol=TCP localport=445 remoteip=LocalSubnet profile=any");

    /// <summary>A share named Scan made before the program, with Administrator's access.</summary>
    public static void ExistingShare(string folder)
    {
        Directory.CreateDirectory(folder);
        PowerShell($"New-SmbShare -Name Scan -Path '{folder}' -FullAccess Administrator");
    }

    /// <summary>Both setup phases, as a user runs them one after the other.</summary>
    public static void InstallComplete()
    {
        SetupEngine.RunSetup();
        Assert.Contains("SMB SETUP PASSED", SetupEngine.ContinueSetup());
        Assert.Equal("Complete", MarkerValue("State"));
    }
}

/// <summary>Each test starts on a stock machine.</summary>
public abstract class HostTest
{
    protected HostTest() => WindowsHost.Reset();
}
