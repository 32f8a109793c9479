/*
 * Manages a local scan account, an SMB share and an inbound TCP 445 firewall rule on Windows. It
 * does this by running net.exe, icacls.exe, netsh.exe and PowerShell cmdlets as hidden child
 * processes and reading their exit codes and text output. A registry key under HKLM is the state
 * the public methods share: RunSetup creates the account and writes the key with State Installing,
 * and ContinueSetup grants folder rights, shares the folder, adds the firewall rule and moves the
 * key to Complete. RunRepair, RunTest and RunRemove act only on a Complete key whose values and
 * account SID match the live machine. RunPreCheck and RunTest change nothing. Each public method
 * collects its messages in a StringBuilder, can echo each one to a progress callback, and returns
 * the whole log; the methods that make changes turn exceptions into log text in a catch block.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace SMBScanSetup;

/// <summary>
/// All members are static and no field holds state between calls, so each method rereads the
/// registry marker and queries the machine itself before acting.
/// </summary>
internal static class SetupEngine
{
    /// <summary>
    /// Local account name used in several places: as the -Name of the LocalUser cmdlets, as the
    /// net.exe user target, in the machine\account form used for share access, and as the UserName
    /// value that every marker check compares against.
    /// </summary>
    private const string ScanUser = "ScannerSMB";

    /// <summary>
    /// Used both as the SMB share name and as the folder name that DetectScanFolder appends to the
    /// Desktop path.
    /// </summary>
    private const string ShareName = "Scan";

    /// <summary>
    /// Passed to netsh as name= and looked up with Get-NetFirewallRule -DisplayName, so both
    /// commands must see this same string; the marker stores it and later phases compare the stored
    /// value against it.
    /// </summary>
    private const string FirewallRule =
        "Copier SMB Scan TCP 445";

    /// <summary>
    /// Subkey of HKLM whose presence means a managed install exists; it holds State, UserName,
    /// UserSID, ShareName, ScanFolder, FirewallRule, the share ownership DWord and InstallMode.
    /// </summary>
    private const string MarkerPath =
        @"SOFTWARE\PellalixCopyCenter\CopierScan\SMB";

    /// <summary>
    /// Outcome of one child process. ExitCode is -1 when the process could not be started or an
    /// exception was raised. Output is stdout followed by stderr, or the exception message in the
    /// -1 case.
    /// </summary>
    private readonly record struct CommandResult(
        int ExitCode,
        string Output);

    /// <summary>
    /// Read-only survey that stops at the first blocking condition: an existing marker, an existing
    /// account, an existing share whose folder is gone, no usable scan folder, or an existing
    /// firewall rule with the managed name. Each stop returns early with SAFETY STOP in the log,
    /// and only a run that reaches the end contains PRE-CHECK PASSED, which RunSetup tests for.
    /// Exceptions are not caught here and reach the caller.
    /// </summary>
    public static string RunPreCheck()
    {
        var log = new StringBuilder();

        // Appends one line to the log; calling it with no argument adds a blank line.
        void Line(string text = "")
        {
            log.AppendLine(text);
        }

        Line("==============================================");
        Line("              SMB PRE-CHECK");
        Line("==============================================");
        Line();

        Line("ยังไม่มีการเปลี่ยนแปลงการตั้งค่า Windows");
        Line();

        // ==================================================
        // 1. Managed Installation
        // ==================================================

        Line("[1/8] ตรวจสอบ Managed Installation...");

        // OpenSubKey returns null when the key is absent. Any existing marker, whatever its State,
        // blocks a fresh install, so a second install never runs beside a managed one.
        using (var marker =
            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                MarkerPath))
        {
            if (marker != null)
            {
                Line();
                Line("SAFETY STOP");
                Line("พบ SOLMEVIA SMB SCAN ที่ติดตั้งอยู่แล้ว");
                Line("ให้ใช้ [ตรวจสอบ] หรือ [ถอนการติดตั้ง]");

                return log.ToString();
            }
        }

        Line("Managed Installation : NOT FOUND");
        Line();

        // ==================================================
        // 2. Windows User
        // ==================================================

        Line("[2/8] ตรวจสอบ Windows User...");

        // An existing account stops the install, so setup never resets the password of an
        // account it did not create.
        var userResult =
            RunCommand("net.exe",
                $"user \"{ScanUser}\"");

        // net user exits 0 when the account exists. Any nonzero code, including -1 from a failed
        // launch, is read as not found.
        if (userResult.ExitCode == 0)
        {
            Line();
            Line("SAFETY STOP");

            Line("พบ Windows User \"ScannerSMB\" อยู่ก่อนแล้ว");
            Line("โปรแกรมจะไม่เปลี่ยน Password หรือลบ User เดิม");

            return log.ToString();
        }

        Line("Windows User ScannerSMB : NOT FOUND");
        Line();

        // ==================================================
        // 3. SMB Share
        // ==================================================

        string existingSharePath = string.Empty;

        Line("[3/8] ตรวจสอบ SMB Share...");

        // The script prints the share path and exits 0 when a share with this name exists, and
        // exits 1 otherwise; SilentlyContinue keeps a missing share from writing an error.
        var shareResult =
            RunPowerShell(
                $"$s=Get-SmbShare -Name '{ShareName}' -ErrorAction SilentlyContinue; " +
                "if($s){Write-Output $s.Path; exit 0}else{exit 1}");

        // Both a zero exit and a non-blank path are required, so a blank path is treated the same
        // as no share.
        if (shareResult.ExitCode == 0 &&
            !string.IsNullOrWhiteSpace(shareResult.Output))
        {
            // Trim removes the trailing newline that Write-Output adds; this path then decides the
            // folder in step 5 instead of a detected one.
            existingSharePath = shareResult.Output.Trim();

            Line("SMB Share Scan : FOUND");
            Line("Existing Share Path : " + existingSharePath);
            Line("Existing Share       : WILL BE PRESERVED");
            Line("Existing Permission  : WILL BE PRESERVED");
            Line();
        }
        else
        {
            Line("SMB Share Scan : NOT FOUND");
            Line();
        }

        // ==================================================
        // 4. TCP 445
        // ==================================================

        Line("[4/8] ตรวจสอบ TCP 445...");

        // Informational only: neither result stops the pre-check.
        var tcpResult =
            RunPowerShell(
                "$x=Get-NetTCPConnection -LocalPort 445 -State Listen -ErrorAction SilentlyContinue; " +
                "if($x){Write-Output 'LISTENING'; exit 0}else{exit 1}");

        if (tcpResult.ExitCode == 0 &&
            tcpResult.Output.Contains(
                "LISTENING",
                StringComparison.OrdinalIgnoreCase))
        {
            Line("TCP 445 : LISTENING");
        }
        else
        {
            Line("TCP 445 : NOT LISTENING");
            Line("หมายเหตุ: Setup จะยังไม่ทำงานในขั้น Pre-check นี้");
        }

        Line();

        // ==================================================
        // 5. Scan Folder
        // ==================================================

        string scanFolder;

        Line("[5/8] ตรวจสอบตำแหน่ง Scan Folder...");

        // An existing share decides the folder; DetectScanFolder is consulted only when step 3
        // found no share.
        if (!string.IsNullOrWhiteSpace(existingSharePath))
        {
            scanFolder = existingSharePath;

            Line("Scan Folder : " + scanFolder);
            Line("Folder Source : EXISTING SMB SHARE");

            // The folder of an existing share is never created, here or in ContinueSetup, so a
            // missing folder stops the pre-check now.
            if (!Directory.Exists(scanFolder))
            {
                Line();
                Line("SAFETY STOP");
                Line("พบ SMB Share เดิม แต่ไม่พบ Folder ปลายทาง");
                Line("โปรแกรมจะไม่แก้ไข Share เดิม");

                return log.ToString();
            }

            Line("Folder State : EXISTS");
        }
        else
        {
            // On a new install the folder may not exist yet. It is only reported as to be created;
            // ContinueSetup creates it.
            scanFolder = DetectScanFolder();

            // DetectScanFolder returns an empty string when neither D: nor the Desktop path is
            // usable.
            if (string.IsNullOrWhiteSpace(scanFolder))
            {
                Line();
                Line("SAFETY STOP");
                Line("ไม่สามารถระบุตำแหน่ง Scan Folder ได้");

                return log.ToString();
            }

            Line("Scan Folder : " + scanFolder);
            Line("Folder Source : NEW INSTALL");

            if (Directory.Exists(scanFolder))
            {
                Line("Folder State : EXISTS");
            }
            else
            {
                Line("Folder State : WILL BE CREATED");
            }
        }

        Line();

        // ==================================================
        // 6. SMB Version
        // ==================================================

        Line("[6/8] ตรวจสอบ SMB2 / SMB3...");

        // Prints the EnableSMB2Protocol value, which renders as True or False, or prints nothing
        // when the configuration cannot be read.
        var smbResult =
            RunPowerShell(
                "$s=Get-SmbServerConfiguration -ErrorAction SilentlyContinue; " +
                "if($s){Write-Output $s.EnableSMB2Protocol}");

        // Output is an empty string rather than null when PowerShell fails, so Trim is safe.
        // Anything but True, including empty output, is reported as not confirmed without
        // stopping.
        if (smbResult.Output.Trim()
            .Equals("True",
            StringComparison.OrdinalIgnoreCase))
        {
            Line("SMB2 / SMB3 : ENABLED");
        }
        else
        {
            Line("SMB2 / SMB3 : NOT CONFIRMED");
        }

        Line("SMB1 : NOT MODIFIED");
        Line();

        // ==================================================
        // 7. Network Profile
        // ==================================================

        Line("[7/8] ตรวจสอบ Network Profile...");

        // Lists each connected profile as name : category, one per line, and the text is shown as
        // it comes; the profile itself is never changed.
        var nwResult =
            RunPowerShell(
                "Get-NetConnectionProfile -ErrorAction SilentlyContinue | " +
                "Where-Object {$_.IPv4Connectivity -ne 'Disconnected'} | " +
                "ForEach-Object {Write-Output ($_.Name + ' : ' + $_.NetworkCategory)}");

        if (string.IsNullOrWhiteSpace(nwResult.Output))
        {
            Line("Network Profile : NOT FOUND");
        }
        else
        {
            Line(nwResult.Output.Trim());
        }

        Line();

        // ==================================================
        // Firewall
        // ==================================================

        var firewallResult =
            RunPowerShell(
                "Get-NetFirewallRule -DisplayName '" +
                FirewallRule +
                "' -ErrorAction SilentlyContinue | Select-Object -First 1 -ExpandProperty DisplayName");

        // Any non-blank output means a rule with the managed display name already exists. Later
        // phases create and delete rules by that name, so an existing rule stops the pre-check.
        if (!string.IsNullOrWhiteSpace(firewallResult.Output))
        {
            Line();
            Line("SAFETY STOP");
            Line("พบ Firewall Rule \"" + FirewallRule + "\" อยู่ก่อนแล้ว");
            Line("โปรแกรมจะไม่เขียนทับ Firewall Rule ที่ไม่ได้อยู่ภายใต้การจัดการ");

            return log.ToString();
        }

        Line("Managed Firewall Rule : NOT FOUND (" + FirewallRule + ")");
        Line();

        // ==================================================
        // Safety Summary
        // ==================================================

        Line("[8/8] Safety Summary...");
        Line();

        // Fixed summary lines, printed for every passing run; they are not computed from the
        // checks above.
        Line("Existing SMB Share    : NOT MODIFIED");
        Line("Existing Windows User : NOT MODIFIED");
        Line("Existing Firewall     : NOT MODIFIED");
        Line("SMB1                  : NOT MODIFIED");
        Line("Scan Files            : NOT DELETED");
        Line();

        Line("==============================================");
        Line("             PRE-CHECK PASSED");
        Line("==============================================");
        Line();
        Line("ยังไม่มีการติดตั้งหรือเปลี่ยนค่า Windows");

        // Only this return carries the PRE-CHECK PASSED banner.
        return log.ToString();
    }

    /// <summary>
    /// First install phase. It reruns the pre-check, creates the local account with a random
    /// password set never to expire, reads the account's SID, chooses the scan folder and share
    /// ownership, and writes the marker with State Installing. No share, ACL or firewall rule is
    /// made here; ContinueSetup does that and requires this marker. Errors are thrown inside the
    /// try and turned into log lines, after which the marker and the account are removed if this
    /// call created them.
    /// </summary>
    public static string RunSetup(
    Action<string>? progress = null)
    {
        var log = new StringBuilder();

        // Each message goes to the log and, when a callback was given, also to the caller as it
        // happens.
        void Progress(string text)
        {
            log.AppendLine(text);
            progress?.Invoke(text);
        }

        // Each flag is set only after its object is actually created, so rollback never deletes a
        // pre-existing account or marker.
        bool userCreated = false;
        bool markerCreated = false;

        try
        {
            Progress(
                "==============================================");
            Progress(
                "              SMB SETUP");
            Progress(
                "==============================================");
            Progress(string.Empty);

            // ==================================================
            // Pre-check
            // ==================================================

            Progress(
                "[1/4] ตรวจสอบความพร้อม...");

            // The pre-check runs again here even if the caller ran it earlier, so the conditions
            // are rechecked right before anything changes.
            var preCheck = RunPreCheck();

            // The two tests catch both a stop and a run that ended without the pass banner. In
            // either case the full pre-check log is added and nothing has been changed.
            if (preCheck.Contains("SAFETY STOP")
                || !preCheck.Contains(
                    "PRE-CHECK PASSED"))
            {
                Progress(string.Empty);

                Progress(
                    "SAFETY STOP");

                Progress(
                    "Pre-check ไม่ผ่าน");

                Progress(string.Empty);

                // The nested pre-check log is passed as one multi-line message, so the callback
                // receives it in a single call.
                Progress(preCheck);

                return log.ToString();
            }

            Progress(
                "Pre-check : PASSED");

            Progress(string.Empty);

            // ==================================================
            // Create Windows User
            // ==================================================

            Progress(
                "[2/4] สร้าง Windows User...");

            // Each install gets its own random password. "Sc#" adds the upper case, lower case and
            // symbol that the local password policy asks for.
            var passwordBytes = new byte[9];

            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(passwordBytes);
            }

            // Nine bytes encode to exactly 12 Base64 characters with no padding, so the password
            // is 15 characters: Sc# followed by 12 characters drawn from A-Z, a-z, 0-9, + and /.
            var scanPassword =
                "Sc#" + Convert.ToBase64String(passwordBytes);

            // A new local account is enabled, so the copier can log on straight away. The password
            // is set here only, passed on standard input so no command line shows it, and the
            // account is never updated later.
            var createUser =
                RunPowerShell(
                    "$p=ConvertTo-SecureString ([Console]::In.ReadLine()) -AsPlainText -Force; " +
                    $"New-LocalUser -Name '{ScanUser}' -Password $p -ErrorAction Stop",
                    scanPassword);

            // A nonzero exit is thrown before userCreated is set, so rollback does not try to
            // delete an account this call failed to create.
            if (createUser.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    "ไม่สามารถสร้าง Windows User "
                    + $"{ScanUser} ได้"
                    + Environment.NewLine
                    + createUser.Output.Trim());
            }

            userCreated = true;

            Progress(
                "Windows User "
                + $"{ScanUser} : CREATED");

            // The generated password is written only to the progress output and the returned log;
            // it is not stored in the marker or anywhere else in this code.
            Progress(
                "User Password : "
                + scanPassword);

            // From here on userCreated is true, so any failure removes the new account in the
            // catch block.
            var neverExpire =
                RunPowerShell(
                    $"Set-LocalUser -Name " +
                    $"'{ScanUser}' " +
                    "-PasswordNeverExpires $true " +
                    "-ErrorAction Stop");

            if (neverExpire.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    "ไม่สามารถกำหนด "
                    + "PasswordNeverExpires ได้"
                    + Environment.NewLine
                    + neverExpire.Output.Trim());
            }

            Progress(
                "Password Never Expires : ENABLED");

            Progress(string.Empty);

            // ==================================================
            // Get SID
            // ==================================================

            Progress(
                "[3/4] อ่าน SID ของ Windows User...");

            // The SID is read back from the account so that later phases can tell this account
            // apart from one recreated under the same name.
            var sidResult =
                RunPowerShell(
                    $"$u=Get-LocalUser -Name " +
                    $"'{ScanUser}' " +
                    "-ErrorAction Stop; " +
                    "Write-Output $u.SID.Value");

            if (sidResult.ExitCode != 0
                || string.IsNullOrWhiteSpace(
                    sidResult.Output))
            {
                throw new InvalidOperationException(
                    "ไม่สามารถอ่าน SID ของ "
                    + $"{ScanUser} ได้");
            }

            var userSid =
                sidResult.Output.Trim();

            // Local account SIDs begin with S-1-5-21- followed by the machine identifier. Any
            // other value stops the install and triggers rollback.
            if (!userSid.StartsWith(
                "S-1-5-21-",
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "SID ไม่ถูกต้อง : "
                    + userSid);
            }

            Progress(
                "User SID : "
                + userSid);

            Progress(string.Empty);

            // ==================================================
            // Ownership + Marker
            // ==================================================

            Progress(
                "[4/4] ตรวจสอบ Share และสร้าง Managed Marker...");

            // Same share probe as in the pre-check, repeated because the share may have changed
            // since then.
            var existingShareResult =
                RunPowerShell(
                    $"$s=Get-SmbShare -Name '{ShareName}' -ErrorAction SilentlyContinue; " +
                    "if($s){Write-Output $s.Path; exit 0}else{exit 1}");

            string scanFolder;
            bool shareCreatedBySolmevia;

            // With an existing share, the folder is that share's path and the share is recorded as
            // not owned. Later phases then only add and remove this account's access to it.
            if (existingShareResult.ExitCode == 0 &&
                !string.IsNullOrWhiteSpace(existingShareResult.Output))
            {
                scanFolder =
                    existingShareResult.Output.Trim();

                shareCreatedBySolmevia = false;

                // Throwing here rolls back the new account; the existing share and its folder stay
                // as they are.
                if (!Directory.Exists(scanFolder))
                {
                    throw new InvalidOperationException(
                        "SAFETY STOP : พบ SMB Share เดิม แต่ไม่พบ Folder ปลายทาง"
                        + Environment.NewLine
                        + "Share : Scan"
                        + Environment.NewLine
                        + "Path  : " + scanFolder);
                }

                Progress(
                    "Existing SMB Share : FOUND (Scan)");

                Progress(
                    "Existing Share Path: " + scanFolder);

                Progress(
                    "Share Ownership    : EXISTING / PRESERVED");
            }
            else
            {
                // With no share, the detected folder is recorded; ContinueSetup later creates both
                // the folder and the share.
                scanFolder =
                    DetectScanFolder();

                shareCreatedBySolmevia = true;

                if (string.IsNullOrWhiteSpace(scanFolder))
                {
                    throw new InvalidOperationException(
                        "ไม่สามารถระบุตำแหน่ง Scan Folder ได้");
                }

                Progress(
                    "Existing SMB Share : NOT FOUND");

                Progress(
                    "New Share Path     : " + scanFolder);

                Progress(
                    "Share Ownership    : SOLMEVIA");
            }

            // CreateSubKey opens the key if it exists or creates it. The pre-check refused any
            // existing marker, so at this point it is normally new.
            using (var marker =
                Microsoft.Win32.Registry
                    .LocalMachine
                    .CreateSubKey(MarkerPath))
            {
                if (marker == null)
                {
                    throw new InvalidOperationException(
                        "ไม่สามารถสร้าง Registry Marker ได้");
                }

                // Set before any value is written, so a failure in any SetValue still deletes the
                // partly written key.
                markerCreated = true;

                // State Installing is what ContinueSetup requires. The other string values are
                // compared against the constants by every later phase.
                marker.SetValue(
                    "State",
                    "Installing");

                marker.SetValue(
                    "UserName",
                    ScanUser);

                marker.SetValue(
                    "UserSID",
                    userSid);

                marker.SetValue(
                    "ShareName",
                    ShareName);

                marker.SetValue(
                    "ScanFolder",
                    scanFolder);

                marker.SetValue(
                    "FirewallRule",
                    FirewallRule);

                // Stored as a DWord 1 or 0 and read back with Convert.ToInt32; only 1 means the
                // share belongs to this install.
                marker.SetValue(
                    "ShareCreatedBySOLMEVIA",
                    shareCreatedBySolmevia ? 1 : 0,
                    Microsoft.Win32.RegistryValueKind.DWord);

                // Text form of the same ownership choice; no method in this class reads it back.
                marker.SetValue(
                    "InstallMode",
                    shareCreatedBySolmevia
                        ? "NewInstall"
                        : "ExistingShare");
            }

            Progress(
                "Managed Marker : CREATED");

            Progress(
                "State          : Installing");

            Progress(string.Empty);

            Progress(
                "==============================================");

            Progress(
                "          STEP 5B-2 PASSED");

            Progress(
                "==============================================");

            Progress(string.Empty);

            Progress(
                "ยังไม่ได้สร้าง SMB Share");

            Progress(
                "ยังไม่ได้แก้ NTFS ACL");

            Progress(
                "ยังไม่ได้สร้าง Firewall Rule");

            // On success the account and the Installing marker stay in place for ContinueSetup.
            return log.ToString();
        }
        catch (Exception ex)
        {
            // Every exception from the steps above lands here. The log gets the message and the
            // rollback results, and the method still returns normally.
            Progress(string.Empty);
            Progress("SETUP FAILED");
            Progress(ex.Message);
            Progress(string.Empty);
            Progress(
                "กำลัง Rollback...");

            // The marker is removed before the account. DeleteSubKeyTree with throwOnMissingSubKey
            // false does nothing if the key is already gone.
            if (markerCreated)
            {
                try
                {
                    Microsoft.Win32.Registry
                        .LocalMachine
                        .DeleteSubKeyTree(
                            MarkerPath,
                            throwOnMissingSubKey: false);

                    Progress(
                        "Rollback Marker : REMOVED");
                }
                catch
                {
                    Progress(
                        "Rollback Marker : FAILED");
                }
            }

            // Each rollback step has its own try, so a failed marker delete does not prevent the
            // account from being deleted.
            if (userCreated)
            {
                try
                {
                    var rollback =
                        RunCommand(
                            "net.exe",
                            $"user \"{ScanUser}\" /delete");

                    if (rollback.ExitCode == 0)
                    {
                        Progress(
                            "Rollback ScannerSMB : REMOVED");
                    }
                    else
                    {
                        Progress(
                            "Rollback ScannerSMB : FAILED");
                    }
                }
                catch
                {
                    Progress(
                        "Rollback ScannerSMB : FAILED");
                }
            }

            Progress(string.Empty);

            Progress(
                @"D:\Scan และไฟล์ภายใน : NOT DELETED");

            return log.ToString();
        }
    }

    /// <summary>
    /// Second install phase, valid only on an Installing marker whose values match the constants
    /// and whose SID matches the live account. It prepares the folder, grants the account Modify on
    /// it, then either creates the share or adds the account to an existing share, adds the TCP 445
    /// rule, verifies the share path and the rule, and sets State Complete. Each change sets a flag
    /// once it succeeds, and the catch block undoes only the flagged changes, in reverse order.
    /// </summary>
    public static string ContinueSetup(
    Action<string>? progress = null)
    {
        var log = new StringBuilder();

        void Progress(string text)
        {
            log.AppendLine(text);
            progress?.Invoke(text);
        }

        // Declared outside the try so the catch block can see the SID, the folder and which steps
        // completed.
        string storedSid = string.Empty;
        string scanFolder = string.Empty;
        bool aclGranted = false;
        bool shareCreated = false;
        bool shareAccessAdded = false;
        bool firewallCreated = false;
        // The initial true is always replaced from the marker before any change is made, because a
        // missing value throws first.
        bool shareCreatedBySolmevia = true;

        try
        {
            Progress(
                "==============================================");
            Progress(
                "          SMB SETUP - CONTINUE");
            Progress(
                "==============================================");
            Progress(string.Empty);

            // ==================================================
            // Verify marker
            // ==================================================

            Progress(
                "[1/6] ตรวจสอบ Managed Marker และ SID...");

            // Opened read-only here; the final step reopens the key with writable true.
            using (var marker =
                Microsoft.Win32.Registry
                    .LocalMachine
                    .OpenSubKey(MarkerPath))
            {
                if (marker == null)
                {
                    throw new InvalidOperationException(
                        "SAFETY STOP : ไม่พบ Managed Marker");
                }

                string state =
                    marker
                        .GetValue("State")?
                        .ToString()
                    ?? string.Empty;

                string name =
                    marker
                        .GetValue("UserName")?
                        .ToString()
                    ?? string.Empty;

                storedSid =
                    marker
                        .GetValue("UserSID")?
                        .ToString()
                    ?? string.Empty;

                string share =
                    marker
                        .GetValue("ShareName")?
                        .ToString()
                    ?? string.Empty;

                scanFolder =
                    marker
                        .GetValue("ScanFolder")?
                        .ToString()
                    ?? string.Empty;

                string firewall =
                    marker
                        .GetValue("FirewallRule")?
                        .ToString()
                    ?? string.Empty;

                // A missing ownership value stops the run instead of defaulting, because this
                // value decides whether a share is created or an existing one is only extended.
                object? shareCreatedBySolmeviaValue =
                    marker.GetValue(
                        "ShareCreatedBySOLMEVIA");

                if (shareCreatedBySolmeviaValue == null)
                {
                    throw new InvalidOperationException(
                        "SAFETY STOP : Marker ไม่มีข้อมูล Share Ownership");
                }

                // Convert.ToInt32 accepts the stored DWord. A value that is not numeric throws and
                // is reported as a failure while nothing has changed yet.
                shareCreatedBySolmevia =
                    Convert.ToInt32(
                        shareCreatedBySolmeviaValue)
                    == 1;

                // All comparisons ignore case. The state must be Installing, so a completed
                // install cannot be run through this method again.
                if (!state.Equals(
                        "Installing",
                        StringComparison.OrdinalIgnoreCase)
                    || !name.Equals(
                        ScanUser,
                        StringComparison.OrdinalIgnoreCase)
                    || !share.Equals(
                        ShareName,
                        StringComparison.OrdinalIgnoreCase)
                    || !firewall.Equals(
                        FirewallRule,
                        StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(storedSid)
                    || string.IsNullOrWhiteSpace(scanFolder))
                {
                    throw new InvalidOperationException(
                        "SAFETY STOP : Managed Marker ไม่ตรงกับ Setup นี้");
                }
            }

            // With -ErrorAction Stop a missing account makes the PowerShell call fail, which gives
            // a nonzero exit or an empty SID; either one stops the run.
            var sidResult =
                RunPowerShell(
                    "$u=Get-LocalUser -Name " +
                    $"'{ScanUser}' " +
                    "-ErrorAction Stop; " +
                    "Write-Output $u.SID.Value");

            string currentSid =
                sidResult.Output.Trim();

            // Matching the live SID to the stored one shows the account is the one RunSetup
            // created, not a later account with the same name.
            if (sidResult.ExitCode != 0
                || !currentSid.Equals(
                    storedSid,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "SAFETY STOP : SID ของ ScannerSMB ไม่ตรงกับ Marker");
            }

            Progress(
                "ScannerSMB SID : " + storedSid);

            Progress(
                "Ownership       : VERIFIED");

            Progress(string.Empty);

            // ==================================================
            // Safe folder preparation
            // ==================================================

            Progress(
                "[2/6] ตั้งค่า Scan Folder และ NTFS...");

            // For an existing share the folder belongs to that share, so it is never created here;
            // only a new install may create it.
            if (!Directory.Exists(scanFolder))
            {
                if (!shareCreatedBySolmevia)
                {
                    throw new InvalidOperationException(
                        "SAFETY STOP : Folder ของ SMB Share เดิมไม่พบแล้ว"
                        + Environment.NewLine
                        + "Path : " + scanFolder
                        + Environment.NewLine
                        + "โปรแกรมจะไม่สร้าง Folder แทนระบบเดิม");
                }

                // CreateDirectory also creates any missing parent folders on the way to the scan
                // folder.
                Directory.CreateDirectory(scanFolder);

                Progress(
                    "Scan Folder : CREATED ("
                    + scanFolder + ")");
            }
            else
            {
                Progress(
                    "Scan Folder : EXISTS ("
                    + scanFolder + ")");

                Progress(
                    "Existing Files : PRESERVED");
            }

            // The asterisk tells icacls the name is a SID. (OI)(CI)M grants Modify that files and
            // subfolders inherit, /T applies it to existing content, and /C continues past
            // per-file errors.
            var aclResult =
                RunCommand(
                    "icacls.exe",
                    $"\"{scanFolder}\" "
                    + $"/grant \"*{storedSid}:(OI)(CI)M\" "
                    + "/T /C");

            if (aclResult.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    "ไม่สามารถกำหนด NTFS ACL ได้"
                    + Environment.NewLine
                    + aclResult.Output.Trim());
            }

            // The grant is recorded only now, so rollback removes the SID's entries only after a
            // successful grant.
            aclGranted = true;

            Progress(
                "ScannerSMB NTFS : MODIFY");

            Progress(string.Empty);

            // ==================================================
            // SMB Share creation or preservation
            // ==================================================

            Progress(
                "[3/6] ตั้งค่า SMB Share...");

            // Doubles single quotes so the path can sit inside a PowerShell single-quoted string;
            // for example D:\O'Scan becomes D:\O''Scan.
            string safeScanFolder =
                scanFolder.Replace("'", "''");

            // Share access is granted by machine\account name rather than by SID; on a machine
            // named PC01 this is PC01\ followed by the ScanUser name.
            string accountName =
                Environment.MachineName
                + @"\"
                + ScanUser;

            if (shareCreatedBySolmevia)
            {
                // ชื่อ share ในคำสั่ง net share
                var existingShareNet =
                    RunCommand("net.exe", "share \"" + ShareName + "\"");

                // net share with a name exits 0 when that share exists. A share that appeared
                // after RunSetup recorded none stops the run before New-SmbShare.
                if (existingShareNet.ExitCode == 0)
                {
                    throw new InvalidOperationException(
                        "SAFETY STOP : พบ Share \"" + ShareName + "\" อยู่ก่อนสร้าง");
                }

                // The account gets Full share access; what it can actually do over the share also
                // depends on the NTFS Modify grant made above.
                var newShare =
                    RunPowerShell(
                        $"New-SmbShare -Name " +
                        $"'{ShareName}' " +
                        $"-Path '{safeScanFolder}' " +
                        $"-FullAccess '{accountName}' " +
                        "-ErrorAction Stop");

                if (newShare.ExitCode != 0)
                {
                    throw new InvalidOperationException(
                        "ไม่สามารถสร้าง SMB Share ได้"
                        + Environment.NewLine
                        + newShare.Output.Trim());
                }

                // Set only after a zero exit, so rollback removes the share only when this call
                // created it.
                shareCreated = true;

                Progress(
                    "SMB Share : Scan");

                Progress(
                    "Share Path: " + scanFolder);

                Progress(
                    "Access    : ScannerSMB = Full");

                Progress(
                    "Share Mode: NEW / SOLMEVIA MANAGED");
            }
            else
            {
                // Exit 1 means the share is gone and exit 2 that it now points elsewhere. Both
                // stop the run, as does any output without MATCH.
                var existingCheck =
                    RunPowerShell(
                        $"$s=Get-SmbShare -Name '{ShareName}' -ErrorAction SilentlyContinue; " +
                        "if(-not $s){exit 1}; " +
                        "if($s.Path -eq '" + safeScanFolder + "')" +
                        "{Write-Output 'MATCH'; exit 0}else{exit 2}");

                if (existingCheck.ExitCode != 0
                    || !existingCheck.Output.Contains(
                        "MATCH",
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "SAFETY STOP : SMB Share เดิมไม่ตรงกับ Path ที่บันทึกไว้");
                }

                // Looks for an access entry on the share for the exact machine\account name, and
                // exits 0 with FOUND if one exists.
                var accessExists =
                    RunPowerShell(
                        $"$a=Get-SmbShareAccess -Name '{ShareName}' -ErrorAction SilentlyContinue | " +
                        "Where-Object {$_.AccountName -eq '" +
                        accountName +
                        "'}; if($a){Write-Output 'FOUND'; exit 0}else{exit 1}");

                // An entry that is already present stops the run, so any entry later revoked by
                // rollback or by RunRemove is one this install added. A failed query with a
                // nonzero exit counts as no entry.
                if (accessExists.ExitCode == 0
                    && accessExists.Output.Contains(
                        "FOUND",
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "SAFETY STOP : Share เดิมมี Permission ของ ScannerSMB อยู่ก่อนแล้ว");
                }

                // -Force suppresses the confirmation prompt so the cmdlet runs unattended in the
                // hidden process.
                var grant =
                    RunPowerShell(
                        $"Grant-SmbShareAccess -Name '{ShareName}' " +
                        $"-AccountName '{accountName}' " +
                        "-AccessRight Full -Force -ErrorAction Stop");

                if (grant.ExitCode != 0)
                {
                    throw new InvalidOperationException(
                        "ไม่สามารถเพิ่ม ScannerSMB เข้า SMB Share เดิมได้"
                        + Environment.NewLine
                        + grant.Output.Trim());
                }

                // At most one of shareCreated and shareAccessAdded is ever set, depending on the
                // ownership branch taken above.
                shareAccessAdded = true;

                Progress(
                    "Existing Share : Scan");

                Progress(
                    "Share Path     : " + scanFolder);

                Progress(
                    "Added Access   : ScannerSMB = Full");

                Progress(
                    "Existing Access: PRESERVED");

                Progress(
                    "Share Mode     : EXISTING / PRESERVED");
            }

            Progress(string.Empty);

            // ==================================================
            // Firewall
            // ==================================================

            Progress(
                "[4/6] สร้าง Firewall Rule...");

            // A rule with the managed name that appeared since the pre-check stops the run before
            // netsh adds a second rule with the same name.
            var existingFirewall =
                RunPowerShell(
                    "Get-NetFirewallRule -DisplayName " +
                    $"'{FirewallRule}' " +
                    "-ErrorAction SilentlyContinue | " +
                    "Select-Object -First 1 -ExpandProperty DisplayName");

            if (!string.IsNullOrWhiteSpace(
                existingFirewall.Output))
            {
                throw new InvalidOperationException(
                    "SAFETY STOP : พบ Firewall Rule "
                    + $"\"{FirewallRule}\" อยู่ก่อนสร้าง");
            }

            // Inbound allow on TCP 445 from the local subnet only, for every profile. netsh sets
            // the rule's display name from name=, and the Get-NetFirewallRule lookups depend on
            // that.
            var newFirewall =
                RunCommand(
                    "netsh.exe",
                    "advfirewall firewall add rule " +
                    $"name=\"{FirewallRule}\" dir=in " +
                    "action=allow protocol=TCP " +
                    "localport=445 remoteip=LocalSubnet profile=any");

            if (newFirewall.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    "ไม่สามารถสร้าง Firewall Rule ได้"
                    + Environment.NewLine
                    + newFirewall.Output.Trim());
            }

            // From here on, a later failure makes rollback delete the rule by name.
            firewallCreated = true;

            Progress(
                "Firewall : " + FirewallRule);

            Progress(
                "TCP      : 445");

            Progress(
                "Profiles : Domain / Private / Public");

            Progress(
                "RemoteIP : LocalSubnet");

            Progress(string.Empty);

            // ==================================================
            // Verification
            // ==================================================

            Progress(
                "[5/6] ตรวจสอบผลการติดตั้ง...");

            // Confirms the share exists and that its path equals the recorded folder, for both new
            // and existing shares.
            var shareVerify =
                RunPowerShell(
                    $"$s=Get-SmbShare -Name '{ShareName}' -ErrorAction SilentlyContinue; " +
                    "if($s -and $s.Path -eq '" +
                    safeScanFolder +
                    "'){Write-Output 'PASSED'; exit 0}else{exit 1}");

            if (shareVerify.ExitCode != 0
                || !shareVerify.Output.Contains(
                    "PASSED",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "ตรวจสอบ SMB Share ไม่ผ่าน");
            }

            // Enabled is compared to the string True, so a rule that exists but is disabled fails
            // verification and triggers rollback.
            var firewallVerify =
                RunPowerShell(
                    "$r=Get-NetFirewallRule -DisplayName " +
                    $"'{FirewallRule}' " +
                    "-ErrorAction SilentlyContinue; " +
                    "if($r -and $r.Enabled -eq 'True')" +
                    "{Write-Output 'PASSED'; exit 0}else{exit 1}");

            if (firewallVerify.ExitCode != 0
                || !firewallVerify.Output.Contains(
                    "PASSED",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "ตรวจสอบ Firewall Rule ไม่ผ่าน");
            }

            Progress(
                "SMB Share : PASSED");

            Progress(
                "Firewall  : PASSED");

            Progress(
                "SID       : PASSED");

            Progress(string.Empty);

            // ==================================================
            // Mark complete
            // ==================================================

            Progress(
                "[6/6] บันทึกสถานะการติดตั้ง...");

            // The marker is reopened writable only after every check has passed, so State becomes
            // Complete last and any earlier failure leaves it Installing.
            using (var marker =
                Microsoft.Win32.Registry
                    .LocalMachine
                    .OpenSubKey(
                        MarkerPath,
                        writable: true))
            {
                if (marker == null)
                {
                    throw new InvalidOperationException(
                        "ไม่สามารถเปิด Managed Marker ได้");
                }

                // Only State changes; the other values written by RunSetup stay as they were.
                marker.SetValue(
                    "State",
                    "Complete");
            }

            Progress(
                "State : Complete");

            Progress(string.Empty);

            Progress(
                "==============================================");

            Progress(
                "            SMB SETUP PASSED");

            Progress(
                "==============================================");

            Progress(string.Empty);

            Progress(
                "SMB1            : NOT MODIFIED");

            Progress(
                "Network Profile : NOT MODIFIED");

            Progress(string.Empty);

            return log.ToString();
        }
        catch (Exception ex)
        {
            // Reached on any thrown error above, including the SAFETY STOP checks that run before
            // anything changes; in that case no flag is set and nothing is undone.
            Progress(string.Empty);

            Progress("SETUP FAILED");

            Progress(ex.Message);

            Progress(string.Empty);

            Progress(
                "กำลัง Rollback Step 5B-3...");

            // ==================================================
            // Rollback in reverse order
            // ==================================================

            if (firewallCreated)
            {
                // The rule goes first because it was added last. Each rollback step reports
                // failure by exit code and carries on with the next.
                var rollback =
                    RunCommand(
                        "netsh.exe",
                        "advfirewall firewall delete rule " +
                        $"name=\"{FirewallRule}\"");

                Progress(
                    rollback.ExitCode == 0
                        ? "Rollback Firewall : REMOVED"
                        : "Rollback Firewall : FAILED");
            }

            // Only a share this call created is removed.
            if (shareCreated)
            {
                var rollback =
                    RunPowerShell(
                        $"Remove-SmbShare -Name '{ShareName}' -Force -ErrorAction SilentlyContinue");

                Progress(
                    rollback.ExitCode == 0
                        ? "Rollback Share : REMOVED"
                        : "Rollback Share : FAILED");
            }

            // Runs only on the existing-share branch, and removes the access entry that the
            // earlier grant added.
            if (shareAccessAdded)
            {
                string accountName =
                    Environment.MachineName
                    + @"\"
                    + ScanUser;

                var rollback =
                    RunPowerShell(
                        $"Revoke-SmbShareAccess -Name " +
                        $"'{ShareName}' " +
                        $"-AccountName '{accountName}' " +
                        "-Force -ErrorAction SilentlyContinue");

                Progress(
                    rollback.ExitCode == 0
                        ? "Rollback ScannerSMB Share Access : REMOVED"
                        : "Rollback ScannerSMB Share Access : FAILED");
            }

            // /remove with the *SID form takes the SID's entries off the folder and, with /T, off
            // every file and subfolder below it.
            if (aclGranted
                && !string.IsNullOrWhiteSpace(storedSid)
                && !string.IsNullOrWhiteSpace(scanFolder))
            {
                var rollback =
                    RunCommand(
                        "icacls.exe",
                        $"\"{scanFolder}\" " +
                        $"/remove \"*{storedSid}\" " +
                        "/T /C");

                Progress(
                    rollback.ExitCode == 0
                        ? "Rollback NTFS ACL : REMOVED"
                        : "Rollback NTFS ACL : FAILED");
            }

            // Rollback ends here: the account and the Installing marker from RunSetup stay, and no
            // file is deleted.
            Progress(
                "ScannerSMB : NOT DELETED");

            Progress(
                "Managed Marker : PRESERVED (Installing)");

            Progress(
                "Scan Folder / Files : NOT DELETED");

            return log.ToString();
        }
    }
    /// <summary>
    /// Reapplies the account's NTFS Modify grant and Full share access on a Complete install, after
    /// checking the marker, the live SID, the folder and the share path. The firewall rule is
    /// neither checked nor changed. Nothing is rolled back on failure; the catch only logs the
    /// message.
    /// </summary>
    public static string RunRepair(
        Action<string>? progress = null)
    {
        var log = new StringBuilder();

        void Progress(string text)
        {
            log.AppendLine(text);
            progress?.Invoke(text);
        }

        try
        {
            Progress(
                "==============================================");
            Progress(
                "              SMB REPAIR");
            Progress(
                "==============================================");
            Progress(string.Empty);

            // ==================================================
            // Step 1 — Verify managed marker
            // ==================================================

            Progress(
                "[1/5] ตรวจสอบ Managed Installation...");

            string storedSid;
            string scanFolder;

            // Unlike ContinueSetup and RunRemove, this check does not read the FirewallRule or
            // ownership values.
            using (var marker =
                Microsoft.Win32.Registry
                    .LocalMachine
                    .OpenSubKey(MarkerPath))
            {
                if (marker == null)
                {
                    throw new InvalidOperationException(
                        "SAFETY STOP : ไม่พบ Managed Marker");
                }

                string state =
                    marker
                        .GetValue("State")?
                        .ToString()
                    ?? string.Empty;

                string name =
                    marker
                        .GetValue("UserName")?
                        .ToString()
                    ?? string.Empty;

                storedSid =
                    marker
                        .GetValue("UserSID")?
                        .ToString()
                    ?? string.Empty;

                string share =
                    marker
                        .GetValue("ShareName")?
                        .ToString()
                    ?? string.Empty;

                scanFolder =
                    marker
                        .GetValue("ScanFolder")?
                        .ToString()
                    ?? string.Empty;

                // State must be Complete; an Installing marker is handled by ContinueSetup
                // instead.
                if (!state.Equals(
                        "Complete",
                        StringComparison.OrdinalIgnoreCase)
                    || !name.Equals(
                        ScanUser,
                        StringComparison.OrdinalIgnoreCase)
                    || !share.Equals(
                        ShareName,
                        StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(storedSid)
                    || string.IsNullOrWhiteSpace(scanFolder))
                {
                    throw new InvalidOperationException(
                        "SAFETY STOP : Managed Marker ไม่ตรงกับ Setup นี้");
                }
            }

            Progress(
                "Managed Installation : VERIFIED");

            Progress(string.Empty);

            // ==================================================
            // Step 2 — Verify ScannerSMB SID
            // ==================================================

            Progress(
                "[2/5] ตรวจสอบ ScannerSMB และ SID...");

            // This form exits 1 when the account is missing, so a deleted account stops the
            // repair.
            var sidResult =
                RunPowerShell(
                    "$u=Get-LocalUser -Name " +
                    $"'{ScanUser}' " +
                    "-ErrorAction SilentlyContinue; " +
                    "if($u){Write-Output $u.SID.Value; exit 0}else{exit 1}");

            string currentSid =
                sidResult.Output.Trim();

            if (sidResult.ExitCode != 0
                || !currentSid.Equals(
                    storedSid,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "SAFETY STOP : SID ของ ScannerSMB ไม่ตรงกับ Marker");
            }

            Progress(
                "ScannerSMB SID : " + storedSid);

            Progress(
                "Ownership       : VERIFIED");

            Progress(string.Empty);

            // ==================================================
            // Step 3 — Verify folder and share
            // ==================================================

            Progress(
                "[3/5] ตรวจสอบ Folder และ SMB Share...");

            // The folder is never recreated here; repair only fixes permissions on what already
            // exists.
            if (!Directory.Exists(scanFolder))
            {
                throw new InvalidOperationException(
                    "SAFETY STOP : ไม่พบ Scan Folder ที่บันทึกไว้");
            }

            string safeScanFolder =
                scanFolder.Replace(
                    "'",
                    "''");

            // PowerShell's -eq compares strings without regard to case, so a share path of D:\scan
            // matches a recorded D:\Scan.
            var shareResult =
                RunPowerShell(
                    $"$s=Get-SmbShare -Name '{ShareName}' " +
                    "-ErrorAction SilentlyContinue; " +
                    "if($s -and $s.Path -eq '" +
                    safeScanFolder +
                    "'){Write-Output 'MATCH'; exit 0}else{exit 1}");

            if (shareResult.ExitCode != 0
                || !shareResult.Output.Contains(
                    "MATCH",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "SAFETY STOP : SMB Share ไม่ตรงกับ Managed Marker");
            }

            Progress(
                "Scan Folder : VERIFIED ("
                + scanFolder + ")");

            Progress(
                "SMB Share Scan : VERIFIED");

            Progress(string.Empty);

            // ==================================================
            // Step 4 — Repair permissions
            // ==================================================

            Progress(
                "[4/5] ซ่อม NTFS และ SMB Permission...");

            // /grant without :r adds to the existing explicit rights rather than replacing them,
            // so repeating the ContinueSetup grant is harmless.
            var aclResult =
                RunCommand(
                    "icacls.exe",
                    $"\"{scanFolder}\" "
                    + $"/grant \"*{storedSid}:(OI)(CI)M\" "
                    + "/T /C");

            if (aclResult.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    "ไม่สามารถซ่อม NTFS Permission ได้"
                    + Environment.NewLine
                    + aclResult.Output.Trim());
            }

            Progress(
                "ScannerSMB NTFS : MODIFY");

            string accountName =
                Environment.MachineName
                + @"\"
                + ScanUser;

            // Applied whether or not the entry is already there, on owned and existing shares
            // alike.
            var smbGrant =
                RunPowerShell(
                    $"Grant-SmbShareAccess -Name '{ShareName}' " +
                    $"-AccountName '{accountName}' " +
                    "-AccessRight Full -Force -ErrorAction Stop");

            if (smbGrant.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    "ไม่สามารถซ่อม SMB Share Permission ได้"
                    + Environment.NewLine
                    + smbGrant.Output.Trim());
            }

            Progress(
                "ScannerSMB Share Access : FULL");

            Progress(string.Empty);

            // ==================================================
            // Step 5 — Summary
            // ==================================================

            Progress(
                "[5/5] Repair Complete...");

            Progress(string.Empty);

            Progress(
                "Scan Folder / Files : PRESERVED");

            Progress(
                "Existing Share      : PRESERVED");

            Progress(
                "SMB1                : NOT MODIFIED");

            Progress(
                "Network Profile     : NOT MODIFIED");

            Progress(string.Empty);

            Progress(
                "==============================================");

            Progress(
                "             SMB REPAIR PASSED");

            Progress(
                "==============================================");

            return log.ToString();
        }
        catch (Exception ex)
        {
            // No rollback: grants applied before the failure stay in place.
            Progress(string.Empty);

            Progress(
                "==============================================");

            Progress(
                "             SMB REPAIR FAILED");

            Progress(
                "==============================================");

            Progress(ex.Message);

            Progress(string.Empty);

            Progress(
                "Scan Folder / Files : NOT DELETED");

            return log.ToString();
        }
    }

    /// <summary>
    /// Read-only health check of a Complete install. It runs every check even after one fails and
    /// clears success for each failure, so the banner shows the combined result. Values read from
    /// the marker feed the later checks; when the marker is missing they stay empty and the
    /// dependent checks fail. Only an exception escaping a check ends the run early, with the
    /// failed banner.
    /// </summary>
    public static string RunTest(
        Action<string>? progress = null)
    {
        var log = new StringBuilder();

        void Progress(string text)
        {
            log.AppendLine(text);
            progress?.Invoke(text);
        }

        // Starts true and only ever turns false.
        bool success = true;

        Progress(
            "==============================================");

        Progress(
            "              SMB TEST");

        Progress(
            "==============================================");

        Progress(string.Empty);

        Progress(
            "การตรวจสอบนี้จะไม่เปลี่ยนการตั้งค่า Windows");

        Progress(string.Empty);

        try
        {
            string storedSid = string.Empty;
            string scanFolder = string.Empty;

            string user = string.Empty;
            string share = string.Empty;
            string firewall = string.Empty;

            // ==================================================
            // Managed installation
            // ==================================================

            Progress(
                "[1/7] ตรวจสอบ Managed Installation...");

            using (var key =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    MarkerPath))
            {
                if (key == null)
                {
                    Progress(
                        "Managed Installation : FAILED");

                    Progress(
                        "ไม่พบ Managed Marker");

                    success = false;
                }
                else
                {
                    string state =
                        key.GetValue("State")?.ToString()
                        ?? string.Empty;

                    user =
                        key.GetValue("UserName")?.ToString()
                        ?? string.Empty;

                    storedSid =
                        key.GetValue("UserSID")?.ToString()
                        ?? string.Empty;

                    share =
                        key.GetValue("ShareName")?.ToString()
                        ?? string.Empty;

                    scanFolder =
                        key.GetValue("ScanFolder")?.ToString()
                        ?? string.Empty;

                    firewall =
                        key.GetValue("FirewallRule")?.ToString()
                        ?? string.Empty;

                    // Passing needs a Complete state, every stored name equal to its constant, and
                    // a non-blank SID and folder.
                    if (state.Equals(
                            "Complete",
                            StringComparison.OrdinalIgnoreCase)
                        && user.Equals(
                            ScanUser,
                            StringComparison.OrdinalIgnoreCase)
                        && share.Equals(
                            ShareName,
                            StringComparison.OrdinalIgnoreCase)
                        && firewall.Equals(
                            FirewallRule,
                            StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(
                            storedSid)
                        && !string.IsNullOrWhiteSpace(
                            scanFolder))
                    {
                        Progress(
                            "Managed Installation : PASSED");

                        Progress(
                            "State                : Complete");
                    }
                    else
                    {
                        Progress(
                            "Managed Installation : FAILED");

                        Progress(
                            "Marker ไม่ตรงกับค่าที่โปรแกรมจัดการ");

                        success = false;
                    }
                }
            }

            Progress(string.Empty);

            // ==================================================
            // Windows User and SID
            // ==================================================

            Progress(
                "[2/7] ตรวจสอบ Windows User และ SID...");

            var sidResult =
                RunPowerShell(
                    "$u=Get-LocalUser -Name " +
                    $"'{ScanUser}' " +
                    "-ErrorAction SilentlyContinue; " +
                    "if($u){Write-Output $u.SID.Value; exit 0}else{exit 1}");

            string currentSid =
                sidResult.Output.Trim();

            // An empty storedSid fails this check, so a missing marker also fails the user check
            // even when the account exists.
            if (sidResult.ExitCode == 0
                && !string.IsNullOrWhiteSpace(storedSid)
                && currentSid.Equals(
                    storedSid,
                    StringComparison.OrdinalIgnoreCase))
            {
                Progress(
                    "Windows User ScannerSMB : PASSED");

                Progress(
                    "SID : " + currentSid);
            }
            else
            {
                Progress(
                    "Windows User ScannerSMB / SID : FAILED");

                success = false;
            }

            Progress(string.Empty);

            // ==================================================
            // Scan folder and NTFS
            // ==================================================

            Progress(
                "[3/7] ตรวจสอบ Scan Folder และ NTFS...");

            if (!string.IsNullOrWhiteSpace(scanFolder)
                && Directory.Exists(scanFolder))
            {
                Progress(
                    "Scan Folder : PASSED ("
                    + scanFolder
                    + ")");

                // icacls with only a path lists the folder's entries, normally by account name, so
                // the check below accepts either the SID or the machine\account name.
                var acl =
                    RunCommand(
                        "icacls.exe",
                        $"\"{scanFolder}\"");

                string accountName =
                    Environment.MachineName
                    + @"\"
                    + ScanUser;

                // A line passes when it names the account, by SID or by machine\account, and
                // contains (M), as in machine\ScannerSMB:(OI)(CI)(M). A line naming the account
                // with (F) and no (M) does not pass.
                bool modifyFound =
                    acl.ExitCode == 0
                    && !string.IsNullOrWhiteSpace(
                        storedSid)
                    && acl.Output
                        .Split(
                            new[] { '\r', '\n' },
                            StringSplitOptions.RemoveEmptyEntries)
                        .Any(line =>
                            (
                                line.Contains(
                                    storedSid,
                                    StringComparison.OrdinalIgnoreCase)
                                || line.Contains(
                                    accountName,
                                    StringComparison.OrdinalIgnoreCase)
                            )
                            && line.Contains(
                                "(M)",
                                StringComparison.OrdinalIgnoreCase));

                if (modifyFound)
                {
                    Progress(
                        "NTFS Modify : PASSED");
                }
                else
                {
                    Progress(
                        "NTFS Modify : FAILED");

                    success = false;
                }
            }
            else
            {
                Progress(
                    "Scan Folder : FAILED");

                Progress(
                    "NTFS Modify : FAILED");

                success = false;
            }

            Progress(string.Empty);

            // ==================================================
            // SMB share and permission
            // ==================================================

            Progress(
                "[4/7] ตรวจสอบ SMB Share และ Permission...");

            // With an empty scanFolder this gives an empty string, and the share check below
            // fails.
            string safeScanFolder =
                scanFolder.Replace("'", "''");

            var shareCheck =
                RunPowerShell(
                    $"$s=Get-SmbShare -Name '{ShareName}' " +
                    "-ErrorAction SilentlyContinue; " +
                    "if($s -and $s.Path -eq '" +
                    safeScanFolder +
                    "'){Write-Output 'PASSED'; exit 0}else{exit 1}");

            if (shareCheck.ExitCode == 0
                && shareCheck.Output.Contains(
                    "PASSED",
                    StringComparison.OrdinalIgnoreCase))
            {
                Progress(
                    "SMB Share Scan : PASSED");
            }
            else
            {
                Progress(
                    "SMB Share Scan : FAILED");

                success = false;
            }

            // Writes each access entry as account|type|right on its own line, so a single string
            // comparison tests all three fields.
            var smbAccess =
                RunPowerShell(
                    $"Get-SmbShareAccess -Name '{ShareName}' " +
                    "-ErrorAction SilentlyContinue | " +
                    "ForEach-Object {Write-Output " +
                    "($_.AccountName.ToString() + '|' + " +
                    "$_.AccessControlType.ToString() + '|' + " +
                    "$_.AccessRight.ToString())}");

            // On a machine named PC01 the expected line is PC01\ followed by the account name and
            // |Allow|Full; a Deny entry or a Change right does not match.
            string expectedAccess =
                Environment.MachineName
                + @"\"
                + ScanUser
                + "|Allow|Full";

            // Each line is trimmed before an exact comparison that ignores case, so stray
            // whitespace or line endings do not matter.
            bool accessFound =
                smbAccess.ExitCode == 0
                && smbAccess.Output
                    .Split(
                        new[] { '\r', '\n' },
                        StringSplitOptions.RemoveEmptyEntries)
                    .Any(line =>
                        line.Trim()
                            .Equals(
                                expectedAccess,
                                StringComparison.OrdinalIgnoreCase));

            if (accessFound)
            {
                Progress(
                    "Share Access ScannerSMB : PASSED");
            }
            else
            {
                Progress(
                    "Share Access ScannerSMB : FAILED");

                success = false;
            }

            Progress(string.Empty);

            // ==================================================
            // SMB2 / SMB3 and TCP 445
            // ==================================================

            Progress(
                "[5/7] ตรวจสอบ SMB2 / SMB3 และ TCP 445...");

            // Unlike in the pre-check, SMB2 not being enabled counts as a failure here.
            var smb =
                RunPowerShell(
                    "$s=Get-SmbServerConfiguration -ErrorAction SilentlyContinue; " +
                    "if($s -and $s.EnableSMB2Protocol -eq $true)" +
                    "{Write-Output 'PASSED'; exit 0}else{exit 1}");

            if (smb.ExitCode == 0
                && smb.Output.Contains(
                    "PASSED",
                    StringComparison.OrdinalIgnoreCase))
            {
                Progress(
                    "SMB2 / SMB3 : PASSED");
            }
            else
            {
                Progress(
                    "SMB2 / SMB3 : FAILED");

                success = false;
            }

            // Any listening socket on local port 445 passes; the check does not look at which
            // process owns it.
            var tcp =
                RunPowerShell(
                    "$x=Get-NetTCPConnection -LocalPort 445 -State Listen -ErrorAction SilentlyContinue; " +
                    "if($x){Write-Output 'PASSED'; exit 0}else{exit 1}");

            if (tcp.ExitCode == 0
                && tcp.Output.Contains(
                    "PASSED",
                    StringComparison.OrdinalIgnoreCase))
            {
                Progress(
                    "TCP 445 : PASSED");
            }
            else
            {
                Progress(
                    "TCP 445 : FAILED");

                success = false;
            }

            Progress(
                "SMB1 : NOT MODIFIED");

            Progress(string.Empty);

            // ==================================================
            // Firewall
            // ==================================================

            Progress(
                "[6/7] ตรวจสอบ Firewall...");

            // Checks the first rule with the managed display name: enabled, inbound, allow, TCP,
            // local port 445, LocalSubnet among the remote addresses, and a profile rendered as
            // Any or as all three profile names, with or without spaces.
            var fw =
                RunPowerShell(
                    "$r=Get-NetFirewallRule -DisplayName " +
                    $"'{FirewallRule}' " +
                    "-ErrorAction SilentlyContinue | " +
                    "Select-Object -First 1; " +
                    "if(-not $r){exit 1}; " +
                    "$p=$r | Get-NetFirewallPortFilter; " +
                    "$a=$r | Get-NetFirewallAddressFilter; " +
                    "$profile=$r.Profile.ToString(); " +
                    "if($r.Enabled -eq 'True' " +
                    "-and $r.Direction -eq 'Inbound' " +
                    "-and $r.Action -eq 'Allow' " +
                    "-and $p.Protocol -eq 'TCP' " +
                    "-and $p.LocalPort -eq '445' " +
                    "-and $a.RemoteAddress -contains 'LocalSubnet' " +
                    "-and ($profile -eq 'Any' " +
                    "-or $profile -eq 'Domain, Private, Public' " +
                    "-or $profile -eq 'Domain,Private,Public'))" +
                    "{Write-Output 'PASSED'; exit 0}else{exit 1}");

            if (fw.ExitCode == 0
                && fw.Output.Contains(
                    "PASSED",
                    StringComparison.OrdinalIgnoreCase))
            {
                Progress(
                    "Firewall Rule : PASSED");

                Progress(
                    "TCP 445       : ALLOW");

                Progress(
                    "Profiles      : Domain / Private / Public");

                Progress(
                    "RemoteIP      : LocalSubnet");
            }
            else
            {
                Progress(
                    "Firewall Rule : FAILED");

                success = false;
            }

            Progress(string.Empty);

            // ==================================================
            // Network
            // ==================================================

            Progress(
                "[7/7] ตรวจสอบ Network...");

            // Shown for information only; this step never clears success.
            var network =
                RunPowerShell(
                    "Get-NetConnectionProfile -ErrorAction SilentlyContinue | " +
                    "Where-Object {$_.IPv4Connectivity -ne 'Disconnected'} | " +
                    "ForEach-Object {Write-Output " +
                    "($_.Name + ' : ' + $_.NetworkCategory)}");

            if (string.IsNullOrWhiteSpace(
                network.Output))
            {
                Progress(
                    "Network Profile : NOT FOUND");
            }
            else
            {
                Progress(
                    network.Output.Trim());
            }

            Progress(
                "Network Profile : NOT MODIFIED");

            Progress(string.Empty);

            Progress(
                "==============================================");

            // success reflects steps one to six, and any single failure gives the failed banner.
            if (success)
            {
                Progress(
                    "              SMB TEST PASSED");
            }
            else
            {
                Progress(
                    "              SMB TEST FAILED");
            }

            Progress(
                "==============================================");

            Progress(string.Empty);

            Progress(
                "การตรวจสอบนี้ไม่ได้เปลี่ยนการตั้งค่า Windows");

            return log.ToString();
        }
        catch (Exception ex)
        {
            // An exception ends the test at once, so the remaining checks do not run and the
            // failed banner is printed whatever the earlier results were.
            Progress(string.Empty);

            Progress(
                "==============================================");

            Progress(
                "              SMB TEST FAILED");

            Progress(
                "==============================================");

            Progress(ex.Message);

            Progress(string.Empty);

            Progress(
                "ไม่มีการเปลี่ยนการตั้งค่า Windows");

            return log.ToString();
        }
    }
    /// <summary>
    /// Uninstalls a Complete install. Verification steps one to four change nothing and return with
    /// SAFETY STOP on any mismatch. Only then are the share, or this account's access to an
    /// existing share, the firewall rule, the NTFS entries and the account removed, and the marker
    /// is deleted last. Failures after verification are thrown and logged, whatever was already
    /// removed stays removed, and the scan folder and its files are never deleted.
    /// </summary>
    public static string RunRemove(
        Action<string>? progress = null)
    {
        var log = new StringBuilder();

        void Progress(string text)
        {
            log.AppendLine(text);
            progress?.Invoke(text);
        }

        // Filled from the marker in step one and used by every later step; the ownership default
        // is always replaced before use.
        string storedSid = string.Empty;
        string scanFolder = string.Empty;
        bool shareExists = false;
        bool shareCreatedBySolmevia = true;

        try
        {
            Progress(
                "==============================================");
            Progress(
                "              SMB REMOVE");
            Progress(
                "==============================================");
            Progress(string.Empty);

            Progress(
                "Scan Folder / Files : จะไม่ถูกลบ");

            Progress(string.Empty);

            // ==================================================
            // Verify managed marker
            // ==================================================

            Progress(
                "[1/7] ตรวจสอบ Managed Installation...");

            using (var marker =
                Microsoft.Win32.Registry
                    .LocalMachine
                    .OpenSubKey(MarkerPath))
            {
                // Each verification failure returns instead of throwing, so the log shows SAFETY
                // STOP without the REMOVE FAILED banner.
                if (marker == null)
                {
                    Progress(string.Empty);

                    Progress(
                        "SAFETY STOP");

                    Progress(
                        "ไม่พบ Managed Marker");

                    Progress(
                        "โปรแกรมจะไม่ลบการตั้งค่าใด ๆ");

                    return log.ToString();
                }

                string state =
                    marker.GetValue("State")?.ToString()
                    ?? string.Empty;

                string name =
                    marker.GetValue("UserName")?.ToString()
                    ?? string.Empty;

                storedSid =
                    marker.GetValue("UserSID")?.ToString()
                    ?? string.Empty;

                string share =
                    marker.GetValue("ShareName")?.ToString()
                    ?? string.Empty;

                scanFolder =
                    marker.GetValue("ScanFolder")?.ToString()
                    ?? string.Empty;

                string firewall =
                    marker.GetValue("FirewallRule")?.ToString()
                    ?? string.Empty;

                object? shareCreatedBySolmeviaValue =
                    marker.GetValue(
                        "ShareCreatedBySOLMEVIA");

                // Without the ownership flag the method cannot tell whether to delete the share or
                // only revoke access, so it removes nothing.
                if (shareCreatedBySolmeviaValue == null)
                {
                    Progress(string.Empty);

                    Progress(
                        "SAFETY STOP");

                    Progress(
                        "Managed Marker ไม่มีข้อมูล Share Ownership");

                    Progress(
                        "โปรแกรมจะไม่ลบการตั้งค่าใด ๆ");

                    return log.ToString();
                }

                shareCreatedBySolmevia =
                    Convert.ToInt32(
                        shareCreatedBySolmeviaValue)
                    == 1;

                // Only a Complete marker is accepted; an Installing marker left by a failed
                // ContinueSetup stops removal here.
                if (!state.Equals(
                        "Complete",
                        StringComparison.OrdinalIgnoreCase)
                    || !name.Equals(
                        ScanUser,
                        StringComparison.OrdinalIgnoreCase)
                    || !share.Equals(
                        ShareName,
                        StringComparison.OrdinalIgnoreCase)
                    || !firewall.Equals(
                        FirewallRule,
                        StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(storedSid)
                    || string.IsNullOrWhiteSpace(scanFolder))
                {
                    Progress(string.Empty);

                    Progress(
                        "SAFETY STOP");

                    Progress(
                        "Managed Marker ไม่ตรงกับ Setup นี้");

                    Progress(
                        "โปรแกรมจะไม่ลบการตั้งค่าใด ๆ");

                    return log.ToString();
                }
            }

            Progress(
                "Managed Marker : VERIFIED");

            Progress(
                shareCreatedBySolmevia
                    ? "Share Ownership : SOLMEVIA MANAGED"
                    : "Share Ownership : EXISTING / PRESERVED");

            Progress(string.Empty);

            // ==================================================
            // Verify ScannerSMB SID
            // ==================================================

            Progress(
                "[2/7] ตรวจสอบ Windows User และ SID...");

            // This form exits 1 with no output when the account is missing, and that fails the
            // comparison below.
            var sidResult =
                RunPowerShell(
                    "$u=Get-LocalUser -Name " +
                    $"'{ScanUser}' " +
                    "-ErrorAction SilentlyContinue; " +
                    "if($u){Write-Output $u.SID.Value; exit 0}else{exit 1}");

            string currentSid =
                sidResult.Output.Trim();

            // A mismatch means the account under this name is not the recorded one, so neither it
            // nor its rights are touched.
            if (sidResult.ExitCode != 0
                || !currentSid.Equals(
                    storedSid,
                    StringComparison.OrdinalIgnoreCase))
            {
                Progress(string.Empty);

                Progress(
                    "SAFETY STOP");

                Progress(
                    "SID ของ ScannerSMB ไม่ตรงกับ Managed Marker");

                Progress(
                    "ยังไม่มีการลบการตั้งค่าใด ๆ");

                return log.ToString();
            }

            Progress(
                "ScannerSMB SID : " + storedSid);

            Progress(
                "Ownership       : VERIFIED");

            Progress(string.Empty);

            // ==================================================
            // Verify SMB Share
            // ==================================================

            Progress(
                "[3/7] ตรวจสอบ SMB Share...");

            string safeScanFolder =
                scanFolder.Replace("'", "''");

            // Prints NOTFOUND, MATCH or MISMATCH. A missing share is not an error, because removal
            // treats it as already done.
            var shareCheck =
                RunPowerShell(
                    $"$s=Get-SmbShare -Name '{ShareName}' " +
                    "-ErrorAction SilentlyContinue; " +
                    "if(-not $s){Write-Output 'NOTFOUND'; exit 0}; " +
                    "if($s.Path -eq '" +
                    safeScanFolder +
                    "'){Write-Output 'MATCH'; exit 0}else" +
                    "{Write-Output 'MISMATCH'; exit 2}");

            // MISMATCH is tested first because it contains MATCH as a substring; testing MATCH
            // first would treat a share that points elsewhere as verified.
            if (shareCheck.Output.Contains(
                    "MISMATCH",
                    StringComparison.OrdinalIgnoreCase))
            {
                Progress(string.Empty);

                Progress(
                    "SAFETY STOP");

                Progress(
                    "SMB Share Scan ชี้ไปยัง Path อื่น");

                Progress(
                    "ยังไม่มีการลบการตั้งค่าใด ๆ");

                return log.ToString();
            }

            // NOTFOUND, and any output from a failed PowerShell run, contains neither word, so
            // shareExists stays false and the share is treated as absent.
            shareExists =
                shareCheck.Output.Contains(
                    "MATCH",
                    StringComparison.OrdinalIgnoreCase);

            Progress(
                shareExists
                    ? "SMB Share Scan : VERIFIED"
                    : "SMB Share Scan : ALREADY ABSENT");

            Progress(string.Empty);

            // ==================================================
            // Verify Firewall
            // ==================================================

            Progress(
                "[4/7] ตรวจสอบ Firewall Rule...");

            // Same three-way output as the share probe. Enabled and Profile are not compared here,
            // so a disabled rule still matches.
            var firewallCheck =
                RunPowerShell(
                    "$r=Get-NetFirewallRule -DisplayName " +
                    $"'{FirewallRule}' " +
                    "-ErrorAction SilentlyContinue | " +
                    "Select-Object -First 1; " +
                    "if(-not $r){Write-Output 'NOTFOUND'; exit 0}; " +
                    "$p=$r | Get-NetFirewallPortFilter; " +
                    "$a=$r | Get-NetFirewallAddressFilter; " +
                    "if($r.Direction -eq 'Inbound' " +
                    "-and $r.Action -eq 'Allow' " +
                    "-and $p.Protocol -eq 'TCP' " +
                    "-and $p.LocalPort -eq '445' " +
                    "-and $a.RemoteAddress -contains 'LocalSubnet')" +
                    "{Write-Output 'MATCH'; exit 0}else" +
                    "{Write-Output 'MISMATCH'; exit 2}");

            // MISMATCH must again be tested before MATCH, for the same substring reason.
            if (firewallCheck.Output.Contains(
                    "MISMATCH",
                    StringComparison.OrdinalIgnoreCase))
            {
                Progress(string.Empty);

                Progress(
                    "SAFETY STOP");

                Progress(
                    "Firewall Rule มีค่าต่างจากที่โปรแกรมสร้าง");

                Progress(
                    "ยังไม่มีการลบการตั้งค่าใด ๆ");

                return log.ToString();
            }

            bool firewallExists =
                firewallCheck.Output.Contains(
                    "MATCH",
                    StringComparison.OrdinalIgnoreCase);

            Progress(
                firewallExists
                    ? "Managed Firewall Rule : VERIFIED"
                    : "Managed Firewall Rule : ALREADY ABSENT");

            Progress(string.Empty);

            Progress(
                "Safety Verification : PASSED");

            Progress(
                "เริ่มถอนการติดตั้ง...");

            Progress(string.Empty);

            // ==================================================
            // Remove share and firewall
            // ==================================================

            Progress(
                "[5/7] ลบ SMB Share และ Firewall Rule...");

            // Ownership read from the marker decides the branch: a share this install created is
            // deleted, while an existing share keeps its other permissions and loses only this
            // account's entry.
            if (shareCreatedBySolmevia)
            {
                if (shareExists)
                {
                    var removeShare =
                        RunPowerShell(
                            $"Remove-SmbShare -Name '{ShareName}' " +
                            "-Force -ErrorAction Stop");

                    if (removeShare.ExitCode != 0)
                    {
                        throw new InvalidOperationException(
                            "ไม่สามารถลบ SMB Share ได้"
                            + Environment.NewLine
                            + removeShare.Output.Trim());
                    }

                    Progress(
                        "SMB Share Scan : REMOVED");
                }
                else
                {
                    Progress(
                        "SMB Share Scan : ALREADY ABSENT");
                }
            }
            else
            {
                if (shareExists)
                {
                    string accountName =
                        Environment.MachineName
                        + @"\"
                        + ScanUser;

                    // The entry is looked up first, so a share without it is reported as already
                    // absent instead of calling Revoke.
                    var existingAccess =
                        RunPowerShell(
                            $"$a=Get-SmbShareAccess -Name '{ShareName}' " +
                            "-ErrorAction SilentlyContinue | " +
                            "Where-Object {$_.AccountName -eq '" +
                            accountName +
                            "'}; if($a){Write-Output 'FOUND'; exit 0}else{exit 1}");

                    // A nonzero exit or output without FOUND is reported as already absent.
                    if (existingAccess.ExitCode == 0
                        && existingAccess.Output.Contains(
                            "FOUND",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        var revokeSmb =
                            RunPowerShell(
                                $"Revoke-SmbShareAccess -Name '{ShareName}' " +
                                $"-AccountName '{accountName}' " +
                                "-Force -ErrorAction Stop");

                        if (revokeSmb.ExitCode != 0)
                        {
                            throw new InvalidOperationException(
                                "ไม่สามารถถอนสิทธิ์ ScannerSMB จาก Share เดิมได้"
                                + Environment.NewLine
                                + revokeSmb.Output.Trim());
                        }

                        Progress(
                            "ScannerSMB Share Access : REMOVED");
                    }
                    else
                    {
                        Progress(
                            "ScannerSMB Share Access : ALREADY ABSENT");
                    }

                    Progress(
                        "SMB Share Scan : PRESERVED");

                    Progress(
                        "Existing Share Permissions : PRESERVED");
                }
                else
                {
                    Progress(
                        "SMB Share Scan : ALREADY ABSENT");

                    Progress(
                        "Existing Share : NOT MODIFIED");
                }
            }

            // Remove-NetFirewallRule acts on every rule with this display name, not only the first
            // one checked above.
            if (firewallExists)
            {
                var removeFirewall =
                    RunPowerShell(
                        "Remove-NetFirewallRule -DisplayName " +
                        $"'{FirewallRule}' " +
                        "-ErrorAction Stop");

                if (removeFirewall.ExitCode != 0)
                {
                    throw new InvalidOperationException(
                        "ไม่สามารถลบ Firewall Rule ได้"
                        + Environment.NewLine
                        + removeFirewall.Output.Trim());
                }

                Progress(
                    "Managed Firewall Rule : REMOVED");
            }
            else
            {
                Progress(
                    "Managed Firewall Rule : ALREADY ABSENT");
            }

            Progress(string.Empty);

            // ==================================================
            // Remove ScannerSMB only
            // ==================================================

            Progress(
                "[6/7] ลบสิทธิ์ ScannerSMB และ Windows User...");

            // If the folder is already gone, the NTFS step is skipped and removal goes on to the
            // account.
            if (Directory.Exists(scanFolder))
            {
                // Only the account's entries are removed; the folder, its files and all other
                // entries stay.
                var removeAcl =
                    RunCommand(
                        "icacls.exe",
                        $"\"{scanFolder}\" " +
                        $"/remove \"*{storedSid}\" " +
                        "/T /C");

                if (removeAcl.ExitCode != 0)
                {
                    throw new InvalidOperationException(
                        "ไม่สามารถลบ NTFS ACL ของ ScannerSMB ได้"
                        + Environment.NewLine
                        + removeAcl.Output.Trim());
                }

                Progress(
                    "ScannerSMB NTFS ACL : REMOVED");
            }
            else
            {
                Progress(
                    "Scan Folder : NOT FOUND");

                Progress(
                    "NTFS ACL    : SKIPPED");
            }

            // Reached only when the share, firewall and ACL steps succeeded, because any of them
            // throwing skips this deletion.
            var deleteUser =
                RunCommand(
                    "net.exe",
                    $"user \"{ScanUser}\" /delete");

            if (deleteUser.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    "ไม่สามารถลบ Windows User ScannerSMB ได้"
                    + Environment.NewLine
                    + deleteUser.Output.Trim());
            }

            Progress(
                "Windows User ScannerSMB : REMOVED");

            Progress(string.Empty);

            // ==================================================
            // Remove marker last
            // ==================================================

            Progress(
                "[7/7] ลบ Managed Marker...");

            // Deleted last, so any exception before this point leaves the marker in place, as the
            // failure message says.
            Microsoft.Win32.Registry
                .LocalMachine
                .DeleteSubKeyTree(
                    MarkerPath,
                    throwOnMissingSubKey: false);

            Progress(
                "Managed Marker : REMOVED");

            Progress(string.Empty);

            Progress(
                "==============================================");

            Progress(
                "             SMB REMOVE PASSED");

            Progress(
                "==============================================");

            Progress(string.Empty);

            Progress(
                "Scan Folder : " + scanFolder);

            Progress(
                "Scan Folder / Files : PRESERVED");

            Progress(
                "SMB1                : NOT MODIFIED");

            Progress(
                "Network Profile     : NOT MODIFIED");

            return log.ToString();
        }
        catch (Exception ex)
        {
            // No rollback: steps completed before the failure are not redone.
            Progress(string.Empty);

            Progress(
                "==============================================");

            Progress(
                "             SMB REMOVE FAILED");

            Progress(
                "==============================================");

            Progress(ex.Message);

            Progress(string.Empty);

            Progress(
                "Scan Folder / Files : NOT DELETED");

            Progress(
                "Managed Marker จะถูกเก็บไว้ถ้ายังถอนการติดตั้งไม่สมบูรณ์");

            return log.ToString();
        }
    }

    /// <summary>
    /// Chooses the folder for a new install: D:\Scan when a fixed, ready D: drive exists, otherwise
    /// a folder named after ShareName on the running user's Desktop, otherwise an empty string. It
    /// only returns a path and never checks or creates the folder.
    /// </summary>
    private static string DetectScanFolder()
    {
        try
        {
            // Only a drive named D:\ that is fixed and ready counts; a removable D:, or a D: that
            // is not ready, falls through to the Desktop.
            var dDrive =
                DriveInfo.GetDrives()
                    .FirstOrDefault(d =>
                        d.Name.Equals(
                            "D:\\",
                            StringComparison.OrdinalIgnoreCase)
                        && d.DriveType == DriveType.Fixed
                        && d.IsReady);

            if (dDrive != null)
            {
                // This path is a literal rather than built from ShareName, so changing ShareName
                // does not move it.
                return @"D:\Scan";
            }
        }
        catch
        {
        }

        try
        {
            // DesktopDirectory resolves for the account the process runs under, so this path
            // depends on who runs the setup.
            string desktop =
                Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory);

            if (!string.IsNullOrWhiteSpace(desktop))
            {
                return Path.Combine(
                    desktop,
                    ShareName);
            }
        }
        catch
        {
        }

        // Both callers treat an empty result as a stop.
        return string.Empty;
    }

    /// <summary>
    /// Runs a script through Windows PowerShell with -Command, without profile scripts and with the
    /// execution policy bypassed for this process only, and passes any given input to standard
    /// input.
    /// </summary>
    private static CommandResult RunPowerShell(
        string command,
        string? input = null)
    {
        // The whole script is wrapped in double quotes on the command line, so each inner double
        // quote is escaped as \" to keep it from ending the argument; for example Write-Output "x"
        // becomes Write-Output \"x\".
        string escaped =
            command.Replace("\"", "\\\"");

        return RunCommand(
            "powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command " +
            $"\"{escaped}\"",
            input);
    }

    /// <summary>
    /// Starts a hidden process with redirected streams, optionally writes one line of input, reads
    /// all output and waits for exit. It never throws: a process that cannot start, or any
    /// exception, gives exit code -1.
    /// </summary>
    private static CommandResult RunCommand(
        string fileName,
        string arguments,
        string? input = null)
    {
        try
        {
            // UseShellExecute false is required for stream redirection; standard input is
            // redirected only when there is input to send.
            using var process =
                Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        RedirectStandardInput = input != null,
                        CreateNoWindow = true
                    });

            // Process.Start can return null when no new process is started; that case is reported
            // as -1 with empty output.
            if (process == null)
            {
                return new CommandResult(
                    -1,
                    string.Empty);
            }

            // Input, such as a password, is written to standard input and closed.
            if (input != null)
            {
                process.StandardInput.WriteLine(input);
                process.StandardInput.Close();
            }

            // Stderr is drained in the background while stdout is read here, so the process is not
            // left blocked on a full stderr pipe while stdout or WaitForExit waits.
            var stderrRead =
                process.StandardError.ReadToEndAsync();

            // Blocks until the process closes stdout, normally when it exits.
            string stdout =
                process.StandardOutput.ReadToEnd();

            // Waits for the background stderr read, which ends when the process closes stderr.
            string stderr =
                stderrRead.Result;

            // Called after both streams are drained, so ExitCode is available below.
            process.WaitForExit();

            // stderr is appended after stdout, so error text appears in Output and is included in
            // the callers' Contains checks.
            return new CommandResult(
                process.ExitCode,
                stdout + stderr);
        }
        catch (Exception ex)
        {
            // For example, a missing executable raises here and comes back as -1 with the
            // exception text.
            return new CommandResult(
                -1,
                ex.Message);
        }
    }
}
