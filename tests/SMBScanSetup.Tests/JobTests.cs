/*
 * Runs each SetupEngine job and checks its log and the machine state that WindowsHost reads back:
 * marker values, user account, scan folder, NTFS ACL, share, share access and firewall rule. A job
 * called without an argument returns its whole log as one string. With lines.Add, every reported
 * line becomes one list entry.
 */
using Xunit;

namespace SMBScanSetup.Tests;

/// <summary>One test for each SetupEngine job, run against the stand-in host.</summary>
public sealed class JobTests : HostTest
{
    [Fact]
    public void PreCheck_OnStockMachine_PassesAndChangesNothing()
    {
        string log = SetupEngine.RunPreCheck();

        Assert.Contains("PRE-CHECK PASSED", log);
        Assert.DoesNotContain("SAFETY STOP", log);
        // Pre-check only reads: it writes no marker, creates no user and makes no folder.
        Assert.Null(WindowsHost.MarkerValue("State"));
        Assert.False(WindowsHost.UserExists());
        Assert.False(Directory.Exists(WindowsHost.ScanFolder));
    }

    [Fact]
    public void RunSetup_CreatesUserAndInstallingMarker()
    {
        var lines = new List<string>();

        // Collecting lines one by one lets Contains on the list match a whole line exactly,
        // including the leading spaces of the step result.
        SetupEngine.RunSetup(lines.Add);

        Assert.Contains("          STEP 5B-2 PASSED", lines);
        Assert.Equal("Installing", WindowsHost.MarkerValue("State"));
        Assert.Equal(WindowsHost.UserSid(), WindowsHost.MarkerValue("UserSID"));
        Assert.StartsWith("S-1-5-21-", WindowsHost.MarkerValue("UserSID"));
        Assert.Equal(WindowsHost.ScanFolder, WindowsHost.MarkerValue("ScanFolder"));
        // Setup alone makes no share; the share is left to ContinueSetup.
        Assert.Equal("", WindowsHost.SharePath());

        // Each install sets its own password and shows it once for the copier's settings.
        string password = WindowsHost.UserPassword();
        Assert.Contains("User Password : " + password, lines);
        // After Reset, a second install must produce a different password, which shows the
        // password is generated per install and not fixed.
        WindowsHost.Reset();
        SetupEngine.RunSetup();
        Assert.NotEqual(password, WindowsHost.UserPassword());
    }

    [Fact]
    public void ContinueSetup_AfterSetup_CreatesFolderAclShareAndRule()
    {
        SetupEngine.RunSetup();

        // ContinueSetup works from the Installing marker and user that RunSetup left behind.
        string log = SetupEngine.ContinueSetup();

        Assert.Contains("SMB SETUP PASSED", log);
        Assert.True(Directory.Exists(WindowsHost.ScanFolder));
        // In icacls notation, (OI)(CI)(M) grants Modify, inherited by both files and subfolders.
        Assert.Contains(WindowsHost.Account + ":(OI)(CI)(M)", WindowsHost.Acl(WindowsHost.ScanFolder));
        Assert.Equal(WindowsHost.ScanFolder, WindowsHost.SharePath());
        // ShareAccess gives one account|right entry per grant. Here the installing account is the
        // share's only entry.
        Assert.Equal(WindowsHost.Account + "|Full", WindowsHost.ShareAccess());
        Assert.True(WindowsHost.RuleExists());
        Assert.Equal("Complete", WindowsHost.MarkerValue("State"));
    }

    [Fact]
    public void RunTest_AfterFullSetup_Passes()
    {
        WindowsHost.InstallComplete();

        string log = SetupEngine.RunTest();

        Assert.Contains("SMB TEST PASSED", log);
        Assert.DoesNotContain("FAILED", log);
    }

    [Fact]
    public void RunRepair_RestoresRemovedShareAccess()
    {
        WindowsHost.InstallComplete();
        WindowsHost.PowerShell($"Revoke-SmbShareAccess -Name Scan -AccountName '{WindowsHost.Account}' -Force");
        // Confirming that the test fails before the repair shows that the later pass comes from
        // the repair itself.
        Assert.Contains("SMB TEST FAILED", SetupEngine.RunTest());

        string log = SetupEngine.RunRepair();

        Assert.Contains("SMB REPAIR PASSED", log);
        Assert.Equal(WindowsHost.Account + "|Full", WindowsHost.ShareAccess());
        Assert.Contains("SMB TEST PASSED", SetupEngine.RunTest());
    }

    [Fact]
    public void RunRemove_RemovesEverythingButFolderAndFiles()
    {
        WindowsHost.InstallComplete();
        string scan = Path.Combine(WindowsHost.ScanFolder, "scan001.pdf");
        // A scanned file placed in the folder must survive removal.
        File.WriteAllText(scan, "scan");

        string log = SetupEngine.RunRemove();

        Assert.Contains("SMB REMOVE PASSED", log);
        Assert.False(WindowsHost.UserExists());
        Assert.Equal("", WindowsHost.SharePath());
        Assert.False(WindowsHost.RuleExists());
        Assert.DoesNotContain("ScannerSMB", WindowsHost.Acl(WindowsHost.ScanFolder));
        // Once a user is deleted, its ACL entries can appear as a raw SID instead of a name.
        // Checking both forms shows no entry for the account is left either way.
        Assert.DoesNotContain("S-1-5-21-", WindowsHost.Acl(WindowsHost.ScanFolder));
        Assert.Null(WindowsHost.MarkerValue("State"));
        Assert.True(File.Exists(scan));
        // Pre-check passing again shows that removal leaves nothing pre-check would stop on.
        Assert.Contains("PRE-CHECK PASSED", SetupEngine.RunPreCheck());
    }
}
