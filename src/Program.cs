/*
 * Uninstalls a demo VST3 plugin on Windows. When not running as administrator, it relaunches
 * itself elevated and exits. Elevated, it runs a found unins*.exe silently, then deletes the
 * plugin bundle, the shared data folder and both Start Menu folders, recording each outcome in a
 * text report. The report is shown in a message box unless -Silent is passed. RemovePath appends
 * its own line to the report Main passes in and catches its errors, so one failed path never stops
 * the others.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

internal static class Program
{
    private const string AppTitle = "Triode Waves Demo";
    private const string BundleName = AppTitle + ".vst3";
    private const string SiblingNote = "Ce programme ne desinstalle PAS la version complete.";

    [STAThread]
    private static int Main(string[] args)
    {
        // Only -Silent, in any letter case, is recognised. Other arguments are ignored here but
        // are still forwarded when the program relaunches itself.
        bool silent = false;
        foreach (string a in args)
        {
            if (String.Equals(a, "-Silent", StringComparison.OrdinalIgnoreCase))
                silent = true;
        }

        // The elevated copy gets the same arguments, and this process returns 0 without waiting
        // for it. If the elevation prompt is declined or the start fails, a warning appears even
        // in silent mode and 1 is returned.
        if (!IsAdministrator())
        {
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = Application.ExecutablePath;
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                // Arguments are joined with plain spaces and no quoting, so an argument that
                // contains a space reaches the relaunched process split in two.
                psi.Arguments = String.Join(" ", args);
                Process.Start(psi);
            }
            catch
            {
                MessageBox.Show(
                    "Droits administrateur requis pour desinstaller Triode Waves Demo.",
                    AppTitle + " — Desinstallation",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return 1;
            }
            return 0;
        }

        string vstRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
            "VST3");
        string bundlePath = Path.Combine(vstRoot, BundleName);
        string appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Brarovia Labs", AppTitle);
        string uninsDir = Path.Combine(appDataDir, "uninstall");
        string commonStartMenu = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            "Programs", "Brarovia Labs", AppTitle);
        // StartMenu resolves for the account that is now running, which after elevation may not be
        // the user who first launched the program.
        string userStartMenu = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs", "Brarovia Labs", AppTitle);

        var report = new StringBuilder();
        report.AppendLine("=== Desinstallation : " + AppTitle + " ===");
        report.AppendLine();
        report.AppendLine("Chemins cibles :");
        report.AppendLine("  VST3   : " + bundlePath);
        report.AppendLine("  Docs   : " + appDataDir);
        report.AppendLine("  Unins  : " + uninsDir);
        report.AppendLine("  Menu   : " + commonStartMenu);
        report.AppendLine();

        // The uninstaller sits inside appDataDir, so it has to run before RemovePath(appDataDir)
        // deletes that folder.
        string innoUnins = FindInnoUninstaller(uninsDir);
        if (innoUnins != null)
        {
            report.AppendLine("Lancement desinstalleur Inno :");
            report.AppendLine("  " + innoUnins);
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = innoUnins;
                psi.Arguments = "/VERYSILENT /NORESTART";
                // With shell execute off, the uninstaller starts directly under this already
                // elevated process.
                psi.UseShellExecute = false;
                Process p = Process.Start(psi);
                // The wait is capped at 120000 ms, which is 2 minutes. After that, cleanup
                // continues even if the uninstaller is still running, and the summary says so.
                if (p != null && !p.WaitForExit(120000))
                    report.AppendLine("  Inno : echec (toujours en cours apres 2 min)");
                else if (p != null && p.ExitCode != 0)
                    report.AppendLine("  Inno : echec (code " + p.ExitCode + ")");
                else
                    report.AppendLine("  Inno : OK");
            }
            catch (Exception ex)
            {
                report.AppendLine("  Inno : echec (" + ex.Message + ")");
            }
            report.AppendLine();
        }
        else
        {
            report.AppendLine("Aucun unins*.exe Inno trouve — nettoyage manuel.");
            report.AppendLine();
        }

        // Manual deletion runs whatever the uninstaller's result was, so anything it left behind
        // is still removed. A path it already deleted is logged as absent.
        RemovePath(bundlePath, report);
        RemovePath(appDataDir, report);
        RemovePath(commonStartMenu, report);
        RemovePath(userStartMenu, report);

        report.AppendLine();
        report.AppendLine(SiblingNote);
        report.AppendLine("Rescane les plugins dans ta DAW.");
        report.AppendLine();
        report.AppendLine("Termine.");

        if (!silent)
        {
            MessageBox.Show(
                report.ToString(),
                AppTitle + " — Desinstallation",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        // Returns 0 even when some steps failed. Failures show up only in the report.
        return 0;
    }

    private static bool IsAdministrator()
    {
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        {
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Returns the first entry from GetFiles, whose order is not guaranteed. If unins000.exe and
    /// unins001.exe both exist, either may be picked. Any error returns null, the same as finding
    /// nothing, so Main falls back to manual cleanup.
    /// </summary>
    private static string FindInnoUninstaller(string uninsDir)
    {
        if (!Directory.Exists(uninsDir))
            return null;
        try
        {
            string[] matches = Directory.GetFiles(uninsDir, "unins*.exe");
            return matches.Length > 0 ? matches[0] : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The file check comes first, so a path is deleted once, as whatever kind it is. Directories
    /// are deleted recursively. Any exception is caught and logged instead of being thrown.
    /// </summary>
    private static void RemovePath(string path, StringBuilder log)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                log.AppendLine("  Supprime (fichier) : " + path);
            }
            else if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
                log.AppendLine("  Supprime (dossier) : " + path);
            }
            else
            {
                log.AppendLine("  (absent) : " + path);
            }
        }
        catch (Exception ex)
        {
            log.AppendLine("  Echec : " + path + " — " + ex.Message);
        }
    }
}
