using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;

// A standalone web installer: it fetches the current set-up script from a single
// download address, checks it, and only then runs it with PowerShell.
//
// The downloaded file is checked before it is run:
//
//   - its bytes are re-read and compared with what downloaded, so nothing can have
//     changed between the check and the run;
//   - Windows' own WinVerifyTrust must say the file is validly signed;
//   - the signer must be CN=Example Publisher Inc., with a certificate issued by Microsoft.
static class NarcCountSetup {
    const string Url = "https://downloads.example/kroll/Setup-NarcCount.ps1";
    const string Publisher = "CN=Example Publisher Inc.";
    const string Title = "NarcCount set-up";
    const int MaxBytes = 2 * 1024 * 1024;

    // Verify: NarcCountSetup.exe --check-file "C:\path\to\Setup-NarcCount.ps1"
    //   exits 0 if the file would be allowed to run on this computer, 3 if it would not.
    [STAThread]
    static int Main(string[] args) {
        // This mode downloads nothing and runs nothing. It only applies SignatureProblem to the
        // named file.
        if (args.Length > 0 && args[0] == "--check-file") {
            if (args.Length != 2) {
                Console.Error.WriteLine("Usage: NarcCountSetup.exe --check-file \"PATH\" (one path, in quotes if it has spaces)");
                return 1;
            }
            return CheckFile(args[1]);
        }
        string folder = null;
        try {
            folder = MakeFolder();
            string file = Path.Combine(folder, "Setup-NarcCount.ps1");

            byte[] bytes = Download();
            if (bytes == null) {
                return 1; // already said why
            }
            // CreateNew throws if a file of that name already exists, so the set-up never writes
            // into or runs a file it did not create itself.
            using (FileStream hold = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                hold.Write(bytes, 0, bytes.Length);
                hold.Flush(true);
            }
            // Reopen and hold the file itself, so nothing can change it after it is
            // checked; check exactly the bytes that downloaded, which the file has
            // to be; and only then start it - still holding it.
            using (FileStream hold = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // If the file on disk differs in any way from the downloaded bytes, nothing is
                // run.
                if (!SameBytes(hold, bytes)) {
                    Fail("The downloaded NarcCount set-up changed on this computer before it could be checked, so nothing was run.\n\nPlease try again, or use the steps at downloads.example/help/kroll-setup.");
                    return 1;
                }
                string problem = SignatureProblem(file);
                if (problem != null) {
                    Fail("The NarcCount set-up did not pass Windows' signature check, so nothing was run.\n\n" + problem + "\n\nPlease try again, or use the steps at downloads.example/help/kroll-setup.");
                    return 1;
                }
                // The full path under the system directory is used, so a powershell.exe found
                // elsewhere on PATH or in the working folder is not started.
                var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,
                        @"WindowsPowerShell\v1.0\powershell.exe"),
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + file + "\"");
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                using (Process installer = Process.Start(start)) {
                    installer.WaitForExit();
                }
            }
            // Returns 0 whatever exit code the script itself gave.
            return 0;
        } catch (Exception ex) {
            Fail("The NarcCount set-up could not start: " + ex.Message + "\n\nNothing was changed.");
            return 1;
        } finally {
            if (folder != null) {
                try {
                    // Recursive, so the script and anything else left in the run's folder are
                    // removed. The shared root folder is kept for later runs.
                    Directory.Delete(folder, true);
                } catch {
                    // Cleaning up the download is not worth a dialog.
                }
            }
        }
    }

    // Report whether the file would pass the same signature checks the launcher makes.
    static int CheckFile(string path) {
        string problem = SignatureProblem(Path.GetFullPath(path));
        Console.WriteLine(problem == null
            ? "PASS: signed by Example Publisher Inc.; the launcher would run it."
            : "REFUSE: " + problem);
        // Exit code 3 is used only for refusal, so it can be told apart from the 1 that Main
        // returns on failure.
        return problem == null ? 0 : 3;
    }

    // The download goes into its own subfolder of ProgramData\NarcCount-setup, which
    // is made owned by Administrators, with access for Administrators and SYSTEM only.
    // A folder of that name that was already there and does not meet those rules
    // stops the set-up with an explanation.
    static string MakeFolder() {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NarcCount-setup");
        SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        DirectorySecurity rules = new DirectorySecurity();
        rules.SetOwner(admins);
        // true blocks inheritance from ProgramData. false drops the inherited rules instead of
        // copying them, so only the two rules added below apply.
        rules.SetAccessRuleProtection(true, false);
        foreach (SecurityIdentifier who in new[] { admins, system }) {
            rules.AddAccessRule(new FileSystemAccessRule(who, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
        }
        Directory.CreateDirectory(root, rules);
        // CreateDirectory leaves an existing folder's security as it is, so the folder is checked
        // the same way whether it was just made or already there.
        string problem = RootProblem(root, admins, system);
        if (problem != null) {
            throw new InvalidOperationException("the folder " + root + " is already there and " + problem
                + ". An administrator can delete that folder, then try again.");
        }
        // The name is the UTC time as yyyyMMdd-HHmmss, then "-" and 8 hex digits from a new GUID.
        // Runs in the same second therefore still get separate folders.
        string folder = Path.Combine(root, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(folder);
        return folder;
    }

    // What must be true of the download folder: not itself a reparse point, owned by
    // Administrators or SYSTEM, not inheriting from above, and every rule one of theirs.
    static string RootProblem(string root, SecurityIdentifier admins, SecurityIdentifier system) {
        // This is checked first, so the owner and rules read below are the folder's own and not
        // those of a link target.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) {
            return "is a link to somewhere else";
        }
        DirectorySecurity rules = Directory.GetAccessControl(root, AccessControlSections.Access | AccessControlSections.Owner);
        IdentityReference owner = rules.GetOwner(typeof(SecurityIdentifier));
        if (!admins.Equals(owner) && !system.Equals(owner)) {
            return "is not owned by Administrators or SYSTEM";
        }
        if (!rules.AreAccessRulesProtected) {
            return "takes its permissions from the folder above it";
        }
        // Inherited rules are included too, so any rule for another account causes a refusal,
        // wherever it came from.
        foreach (FileSystemAccessRule rule in rules.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
            if (!admins.Equals(rule.IdentityReference) && !system.Equals(rule.IdentityReference)) {
                return "gives permissions to others";
            }
        }
        return null;
    }

    static byte[] Download() {
        // |= adds TLS 1.2 without removing protocols that are already enabled for the process.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        try {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            // Redirects are not followed, so a 3xx answer arrives here as a response and is turned
            // away by the status check below. Only the one address is ever fetched.
            request.AllowAutoRedirect = false;
            request.UserAgent = "NarcCount-Setup/1.0.1";
            request.Timeout = 60 * 1000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                if (response.StatusCode != HttpStatusCode.OK) {
                    throw new WebException("downloads.example answered " + ((int)response.StatusCode));
                }
                using (Stream body = response.GetResponseStream())
                using (MemoryStream collected = new MemoryStream()) {
                    byte[] chunk = new byte[64 * 1024];
                    long total = 0;
                    int n;
                    while ((n = body.Read(chunk, 0, chunk.Length)) > 0) {
                        total += n;
                        // The total is checked before the chunk is kept, so at most MaxBytes (2 *
                        // 1024 * 1024 = 2,097,152) are ever held in memory.
                        if (total > MaxBytes) {
                            throw new WebException("the download was larger than expected");
                        }
                        collected.Write(chunk, 0, n);
                    }
                    return collected.ToArray();
                }
            }
        } catch (Exception ex) {
            Fail("Could not reach downloads.example: " + ex.Message + "\n\nNothing was changed. Check this computer's internet and try again.");
            return null;
        }
    }

    static bool SameBytes(FileStream hold, byte[] want) {
        if (hold.Length != want.Length) {
            return false;
        }
        byte[] got = new byte[want.Length];
        int done = 0, n;
        // Read may return fewer bytes than asked for, so keep reading until the buffer is full or
        // the stream ends.
        while (done < got.Length && (n = hold.Read(got, done, got.Length - done)) > 0) {
            done += n;
        }
        if (done != got.Length) {
            return false;
        }
        for (int i = 0; i < got.Length; i++) {
            if (got[i] != want[i]) {
                return false;
            }
        }
        return true;
    }

    // Null if the file may be run: validly signed per Windows' own check, signed by
    // Example Publisher Inc., with a certificate issued by Microsoft. Anything else
    // is reported, so the message can say what the computer objected to.
    static string SignatureProblem(string file) {
        uint status = WinTrust.Verify(file);
        if (status != 0) {
            return "Windows reports the signature as not valid (code 0x" + status.ToString("X8") + ").";
        }
        X509Certificate2 signer;
        try {
            signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
        } catch (Exception ex) {
            return "No signer certificate could be read: " + ex.Message;
        }
        // The comma after the name means a subject such as "CN=Example Publisher Inc.X" does not
        // pass. A subject of exactly the name, with nothing after it, is accepted as well.
        if (!signer.Subject.StartsWith(Publisher + ",") && signer.Subject != Publisher) {
            return "It is signed by someone else: " + signer.Subject;
        }
        // Ordinal and case-sensitive: the issuer must contain this exact text.
        if (signer.Issuer.IndexOf("O=Microsoft Corporation", StringComparison.Ordinal) < 0) {
            return "Its certificate was not issued by Microsoft: " + signer.Issuer;
        }
        return null;
    }

    static void Fail(string message) {
        MessageBox.Show(message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}

// WinVerifyTrust's WINTRUST_FILE_INFO and WINTRUST_DATA, as wintrust.h has them.
static class WinTrust {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct FileInfo {
        internal uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] internal string pcwszFilePath;
        internal IntPtr hFile;
        internal IntPtr pgKnownSubject;
    }
    struct Data {
        internal uint cbStruct;
        internal IntPtr pPolicyCallbackData;
        internal IntPtr pSIPClientData;
        internal uint dwUIChoice;
        internal uint fdwRevocationChecks;
        internal uint dwUnionChoice;
        internal IntPtr pFile;
        internal uint dwStateAction;
        internal IntPtr hWVTStateData;
        internal IntPtr pwszURLReference;
        internal uint dwProvFlags;
        internal uint dwUIContext;
        internal IntPtr pSignatureSettings;
    }

    static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
    static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);

    public static uint Verify(string path) {
        FileInfo info = new FileInfo();
        // WinVerifyTrust reads cbStruct to know which version of the structure it was given, so it
        // must be the marshalled size.
        info.cbStruct = (uint)Marshal.SizeOf(typeof(FileInfo));
        info.pcwszFilePath = path;
        IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));
        IntPtr dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Data)));
        try {
            Marshal.StructureToPtr(info, infoPtr, false);
            Data data = new Data();
            data.cbStruct = (uint)Marshal.SizeOf(typeof(Data));
            data.dwUIChoice = 2;          // WTD_UI_NONE: no dialog of its own
            data.fdwRevocationChecks = 1; // WTD_REVOKE_WHOLECHAIN: a revoked certificate in the chain is refused
            data.dwUnionChoice = 1;       // WTD_CHOICE_FILE
            data.pFile = infoPtr;
            data.dwStateAction = 1;       // WTD_STATEACTION_VERIFY
            Marshal.StructureToPtr(data, dataPtr, false);
            // new IntPtr(-1) is INVALID_HANDLE_VALUE, which means no parent window for
            // WinVerifyTrust. Any nonzero result means the file is refused.
            uint result = WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, dataPtr);
            // Read the structure back because the verify call fills in hWVTStateData. The close
            // call needs that state to release what verify allocated.
            Data closing = (Data)Marshal.PtrToStructure(dataPtr, typeof(Data));
            closing.dwStateAction = 2;    // WTD_STATEACTION_CLOSE
            Marshal.StructureToPtr(closing, dataPtr, false);
            WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, dataPtr);
            return result;
        } finally {
            Marshal.FreeHGlobal(dataPtr);
            Marshal.FreeHGlobal(infoPtr);
        }
    }
}
