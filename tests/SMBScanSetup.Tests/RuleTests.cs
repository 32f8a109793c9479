/*
 * Checks the conditions under which jobs refuse to act or undo their own work. The conditions
 * covered are pre-check stops, rollback when ContinueSetup fails at the firewall, markers that do
 * not match this setup, joining and keeping a share that already exists, refusing removal when the
 * share has moved, and RunTest continuing past a failed check. One test also shows that RunCommand
 * survives a child that floods stderr. Each test builds one host state with WindowsHost helpers,
 * net.exe, netsh or PowerShell, then asserts on the log text and the resulting state.
 */
using System.Reflection;
using Xunit;

namespace SMBScanSetup.Tests;

/// <summary>The safety rules and error paths that the jobs rest on.</summary>
public sealed class RuleTests : HostTest
{
    /// <summary>
    /// A sibling of the scan folder, so a share created here points at a different path from the
    /// one setup would use.
    /// </summary>
    private static readonly string OtherFolder = Path.Combine(Path.GetDirectoryName(WindowsHost.ScanFolder)!, "Shared");

    [Theory]
    [InlineData("marker", "พบ SOLMEVIA SMB SCAN ที่ติดตั้งอยู่แล้ว")]
    [InlineData("user", "พบ Windows User \"ScannerSMB\" อยู่ก่อนแล้ว")]
    [InlineData("rule", "พบ Firewall Rule \"Copier SMB Scan TCP 445\" อยู่ก่อนแล้ว")]
    [InlineData("share without folder", "พบ SMB Share เดิม แต่ไม่พบ Folder ปลายทาง")]
    public void PreCheck_StopsOnWhatItMustNotTouch(string found, string reason)
    {
        // Each case plants one thing pre-check must not touch. The default case creates a share on
        // OtherFolder and then deletes the folder, leaving a share whose path no longer exists.
        switch (found)
        {
            case "marker": WindowsHost.SetMarkerValue("State", "Complete"); break;
            case "user": WindowsHost.Run("net.exe", "user ScannerSMB secret /add"); break;
            case "rule": WindowsHost.AddRule(); break;
            default:
                WindowsHost.ExistingShare(OtherFolder);
                Directory.Delete(OtherFolder);
                break;
        }

        string setup = SetupEngine.RunSetup();

        Assert.Contains("SAFETY STOP", setup);
        Assert.Contains(reason, setup);
        Assert.DoesNotContain("PRE-CHECK PASSED", setup);
        // The missing marker line shows that RunSetup stopped before writing anything.
        Assert.DoesNotContain("Managed Marker : CREATED", setup);
    }

    [Fact]
    public void ContinueSetup_FailingAtFirewall_UndoesShareAndAclButKeepsUserAndMarker()
    {
        SetupEngine.RunSetup();
        // Adding the firewall rule ahead of ContinueSetup makes its firewall step fail, so only
        // the share and ACL it had made are rolled back.
        WindowsHost.AddRule();

        string log = SetupEngine.ContinueSetup();

        Assert.Contains("SETUP FAILED", log);
        Assert.Contains("Rollback Share : REMOVED", log);
        Assert.Contains("Rollback NTFS ACL : REMOVED", log);
        Assert.DoesNotContain("Rollback Firewall", log);
        Assert.Equal("", WindowsHost.SharePath());
        Assert.DoesNotContain("S-1-5-21-", WindowsHost.Acl(WindowsHost.ScanFolder));
        Assert.DoesNotContain("ScannerSMB", WindowsHost.Acl(WindowsHost.ScanFolder));
        // The rule existed before ContinueSetup, so rollback leaves it in place, and the user and
        // Installing marker from RunSetup also remain.
        Assert.True(WindowsHost.RuleExists());
        Assert.True(WindowsHost.UserExists());
        Assert.Equal("Installing", WindowsHost.MarkerValue("State"));
    }

    [Theory]
    [InlineData("no marker", "SAFETY STOP : ไม่พบ Managed Marker")]
    [InlineData("other rule", "SAFETY STOP : Managed Marker ไม่ตรงกับ Setup นี้")]
    [InlineData("complete", "SAFETY STOP : Managed Marker ไม่ตรงกับ Setup นี้")]
    [InlineData("new SID", "SAFETY STOP : SID ของ ScannerSMB ไม่ตรงกับ Marker")]
    public void ContinueSetup_RefusesMarkerThatDoesNotDescribeThisSetup(string change, string reason)
    {
        // Only the "no marker" case skips RunSetup, so it is the one run with no marker at all.
        if (change != "no marker")
            SetupEngine.RunSetup();
        switch (change)
        {
            case "other rule": WindowsHost.SetMarkerValue("FirewallRule", "Other Rule"); break;
            case "complete": WindowsHost.SetMarkerValue("State", "Complete"); break;
            case "new SID":
                // Deleting and re-adding the account under the same name gives it a new SID, so it
                // no longer matches the UserSID stored in the marker.
                WindowsHost.Run("net.exe", "user ScannerSMB /delete");
                WindowsHost.Run("net.exe", "user ScannerSMB secret /add");
                break;
        }

        string log = SetupEngine.ContinueSetup();

        Assert.Contains(reason, log);
        // Every refusal comes before any share, rule or folder is created.
        Assert.Equal("", WindowsHost.SharePath());
        Assert.False(WindowsHost.RuleExists());
        Assert.False(Directory.Exists(WindowsHost.ScanFolder));
    }

    [Fact]
    public void ExistingShare_IsJoinedBySetupAndKeptByRemove()
    {
        WindowsHost.ExistingShare(OtherFolder);
        string administrator = Environment.MachineName + @"\Administrator|Full";

        WindowsHost.InstallComplete();

        // A "0" marker value records that the share was not created by setup. Remove therefore
        // revokes only this account's access and keeps the share, its path and the Administrator
        // entry. ShareAccess joins its entries with a newline.
        Assert.Equal("0", WindowsHost.MarkerValue("ShareCreatedBySOLMEVIA"));
        Assert.Equal(OtherFolder, WindowsHost.SharePath());
        Assert.Equal(administrator + "\n" + WindowsHost.Account + "|Full", WindowsHost.ShareAccess());
        Assert.Contains("SMB TEST PASSED", SetupEngine.RunTest());

        string log = SetupEngine.RunRemove();

        Assert.Contains("ScannerSMB Share Access : REMOVED", log);
        Assert.Contains("SMB REMOVE PASSED", log);
        Assert.Equal(OtherFolder, WindowsHost.SharePath());
        Assert.Equal(administrator, WindowsHost.ShareAccess());
        Assert.False(WindowsHost.UserExists());
    }

    [Fact]
    public void RunRemove_StopsWhenShareNowPointsElsewhere()
    {
        WindowsHost.InstallComplete();
        WindowsHost.PowerShell("Remove-SmbShare -Name Scan -Force");
        // The share named Scan is re-created on another path, so remove must stop before changing
        // anything; no "REMOVED" line may appear at all.
        WindowsHost.ExistingShare(OtherFolder);

        string log = SetupEngine.RunRemove();

        Assert.Contains("SMB Share Scan ชี้ไปยัง Path อื่น", log);
        Assert.DoesNotContain("REMOVED", log);
        Assert.True(WindowsHost.UserExists());
        Assert.True(WindowsHost.RuleExists());
        Assert.Equal("Complete", WindowsHost.MarkerValue("State"));
    }

    [Fact]
    public void RunTest_ReportsMissingRuleAndStillRunsEveryCheck()
    {
        WindowsHost.InstallComplete();
        // Deleting only the firewall rule leaves every other check able to pass, so the test can
        // see that later checks still run after one fails.
        WindowsHost.Run("netsh.exe", "advfirewall firewall delete rule name=\"Copier SMB Scan TCP 445\"");

        string log = SetupEngine.RunTest();

        Assert.Contains("Firewall Rule : FAILED", log);
        Assert.Contains("SMB TEST FAILED", log);
        Assert.Contains("Share Access ScannerSMB : PASSED", log);
        Assert.Contains("[7/7] ตรวจสอบ Network...", log);
        Assert.Contains("Network : Private", log);
    }

    [Fact]
    public async Task RunCommand_ChildFillingStderrBeforeStdoutEnds_DoesNotHang()
    {
        // As icacls /T /C on a large tree where many files fail: more error text than a pipe holds.
        var runCommand = typeof(SetupEngine).GetMethod("RunCommand", BindingFlags.NonPublic | BindingFlags.Static)!;
        var run = Task.Run(() => runCommand.Invoke(null,
            ["powershell.exe", "-NoProfile -Command \"[Console]::Error.Write('x' * 200000); 'done'\"", null])!.ToString());

        // WhenAny completes with whichever task finishes first, so Assert.Same fails after one
        // minute instead of hanging the run when RunCommand never returns.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromMinutes(1))));
        Assert.Contains("done", await run);
    }
}
