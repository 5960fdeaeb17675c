/*
 * Works as a per-user installer. It decides from command-line flags, marker files or the running
 * file name whether the process should act as setup, finds the launcher files shipped with it, and
 * copies them into a fixed subfolder of the chosen target. GetSetupInfo gives the wizard a size
 * estimate and a free-space figure, and RunInstall checks them again before copying. After the
 * copy, RunInstall removes installer markers, can create shortcuts through the WScript.Shell COM
 * object, writes an uninstall script and a current-user Uninstall registry entry, and starts the
 * installed executable. Failures after the copy are collected as warnings or ignored, so they
 * never abort a finished copy.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using Microsoft.Win32;

namespace GardaRia.Services;

/// <summary>
/// Installer mode — copies the launcher payload into a user-chosen folder, creates shortcuts,
/// registers Add/Remove Programs, then launches the installed GardaRia.exe.
/// </summary>
public sealed class SetupService
{
    /// <summary>
    /// RegisterWindowsApp and the reg delete line in the uninstall script both use this key name,
    /// so they point at the same registry entry.
    /// </summary>
    private const string UninstallKeyName = "GardaRia";

    /// <summary>
    /// Returns true as soon as one of four checks matches: a --setup or --installer argument in any
    /// letter case, a setup.mode file beside the executable, an INSTALLER_MODE file beside it, or
    /// "Setup" anywhere in the process file name. For example, a process named MySetup-x64.exe
    /// started with no arguments is in setup mode.
    /// </summary>
    public static bool IsSetupMode(string[] args)
    {
        if (args.Any(a => string.Equals(a, "--setup", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(a, "--installer", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        string baseDir = AppContext.BaseDirectory;
        // ShouldSkipEntry excludes these same marker names and RunInstall deletes them, so the
        // installed copy does not start again in setup mode.
        if (File.Exists(Path.Combine(baseDir, "setup.mode"))) return true;
        if (File.Exists(Path.Combine(baseDir, "INSTALLER_MODE"))) return true;

        // Portable "Setup-*.exe" flat bundle
        if (Path.GetFileName(Environment.ProcessPath ?? string.Empty).Contains("Setup", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public string DefaultInstallRoot => @"C:\Games\L2Lanrerix";

    /// <summary>
    /// Resolves the folder that contains the launcher payload — either a <c>payload/</c> subfolder
    /// next to the installer EXE (recommended publish layout) or a flat install folder that already
    /// contains <c>GardaRia.exe</c> (demo / manual install folder mode).
    /// </summary>
    public string ResolvePayloadDir()
    {
        // Trailing separators are removed so that the flat-layout result matches the trimmed base
        // directory that CopyPayload compares against when it skips a nested payload folder.
        string baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string nested = Path.Combine(baseDir, "payload");
        // If both layouts contain the executable, the nested payload folder is used. If neither
        // does, the throw below is what GetSetupInfo catches to leave PayloadReady false.
        if (File.Exists(Path.Combine(nested, "GardaRia.exe")))
        {
            return nested;
        }

        if (File.Exists(Path.Combine(baseDir, "GardaRia.exe")))
        {
            return baseDir;
        }

        throw new InvalidOperationException(
            "Launcher files missing from installer. Rebuild the setup package.");
    }

    public SetupInfo GetSetupInfo(string? targetDir = null)
    {
        // A blank target falls back to DefaultInstallRoot.
        targetDir = string.IsNullOrWhiteSpace(targetDir) ? DefaultInstallRoot : targetDir.Trim();

        bool payloadReady = false;
        // The estimate starts at 8 MiB and is raised to the payload's total file size. RequiredMb
        // rounds up and is never below 1. For example, 12,000,000 bytes gives ceiling(11.44),
        // which is 12.
        long requiredEstimate = 8L * 1024 * 1024;
        try
        {
            string src = ResolvePayloadDir();
            // PayloadReady is set before DirSize runs. If DirSize throws, PayloadReady stays true
            // and the estimate stays at 8 MiB.
            payloadReady = true;
            requiredEstimate = Math.Max(requiredEstimate, DirSize(src));
        }
        catch
        {
            // UI stays responsive but install is disabled until files are packaged correctly.
        }

        return new SetupInfo(
            RequiredBytes: requiredEstimate,
            AvailableBytes: GetAvailableBytes(targetDir),
            PayloadReady: payloadReady,
            RequiredMb: Math.Max(1, (int)Math.Ceiling(requiredEstimate / (1024.0 * 1024.0))));
    }

    /// <summary>
    /// Runs the folder picker on the WPF UI thread through the dispatcher, so callers on other
    /// threads can use it. It returns null on cancel and only uses initial as the starting folder
    /// if that folder exists.
    /// </summary>
    public string? BrowseFolder(string initial)
    {
        return Application.Current.Dispatcher.Invoke(() =>
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Choose install folder",
                Multiselect = false,
            };
            if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
            {
                dlg.InitialDirectory = initial;
            }

            return dlg.ShowDialog() == true ? dlg.FolderName : null;
        });
    }

    /// <summary>
    /// Copies payload, creates shortcuts, registers uninstall metadata, and launches the installed app.
    /// Returns the installed launcher path.
    /// </summary>
    public object RunInstall(string targetDir, bool desktopShortcut, bool startMenuShortcut)
    {
        // A blank folder, an unresolved payload, too little space and an uncaught copy error all
        // throw and stop the install. Steps after the executable check only add warnings or are
        // ignored.
        if (string.IsNullOrWhiteSpace(targetDir))
        {
            throw new InvalidOperationException("Choose an install folder first.");
        }

        string src = ResolvePayloadDir();
        SetupInfo info = GetSetupInfo(targetDir);
        // An AvailableBytes of -1 means free space could not be read, so the check is skipped
        // instead of blocking. Space is measured for targetDir, which is on the same drive as the
        // subfolder below.
        if (info.AvailableBytes >= 0 && info.AvailableBytes < info.RequiredBytes)
        {
            throw new InvalidOperationException("Not enough free disk space on the selected drive.");
        }

        Directory.CreateDirectory(targetDir);

        // Always install into a fixed app folder name — keeps Run menu, shortcuts, and
        // uninstall registry pointing at one predictable path regardless of what the wizard defaults show.
        string installDir = Path.Combine(targetDir.Trim(), "GardaRia");
        // CopyPayload overwrites existing files, so reinstalling replaces files in place. Files
        // that raise IOException keep their previous state.
        CopyPayload(src, installDir);

        string exePath = Path.Combine(installDir, "GardaRia.exe");
        // This is the point that confirms the launcher executable is present in the destination,
        // because the copy does not report which files it skipped.
        if (!File.Exists(exePath))
        {
            throw new InvalidOperationException("Install copy failed — GardaRia.exe not found in destination.");
        }

        // Remove any leftover INSTALLER_MODE marker from the installed copy.
        TryDelete(Path.Combine(installDir, "setup.mode"));
        TryDelete(Path.Combine(installDir, "INSTALLER_MODE"));

        // This dictionary becomes the shortcuts member of the result. The local on the next line
        // refers to the same warnings list, so adding messages there changes what is returned.
        var outcome = new Dictionary<string, object?>
        {
            ["desktop"] = false,
            ["startMenu"] = false,
            ["warnings"] = new List<string>(),
        };
        var warnings = (List<string>)outcome["warnings"]!;

        if (desktopShortcut)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string link = Path.Combine(desktop, "GardaRia.lnk");
                CreateShortcut(link, exePath, installDir);
                outcome["desktop"] = true;
            }
            catch (Exception ex)
            {
                warnings.Add(ex.Message);
            }
        }

        if (startMenuShortcut)
        {
            try
            {
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string link = Path.Combine(programs, "GardaRia.lnk");
                CreateShortcut(link, exePath, installDir);
                outcome["startMenu"] = true;
            }
            catch (Exception ex)
            {
                warnings.Add(ex.Message);
            }
        }

        try
        {
            RegisterWindowsApp(installDir, exePath);
        }
        catch (Exception ex)
        {
            warnings.Add($"Apps list registration failed: {ex.Message}");
        }

        // launched only shows that Process.Start did not throw. Shell execution with installDir as
        // the working folder starts the executable as a double-click would.
        bool launched = false;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = installDir,
                UseShellExecute = true,
            });
            launched = true;
        }
        catch
        {
            // Installation still succeeded; user can use shortcuts.
        }

        // The result is an anonymous object with installDir, launched and shortcuts members,
        // returned as object.
        return new { installDir, launched, shortcuts = outcome };
    }

    /// <summary>
    /// Copies src into dest recursively. It skips names matched by ShouldSkipEntry, any file whose
    /// name contains "Setup" and ends in .exe, and a payload subfolder when src is the installer's
    /// base folder, so a flat layout does not copy the nested bundle into itself. Subfolders are
    /// passed in as src, so the payload check can only match at the top level. Other exceptions
    /// propagate to RunInstall.
    /// </summary>
    private static void CopyPayload(string src, string dest)
    {
        Directory.CreateDirectory(dest);

        foreach (string entry in Directory.EnumerateFileSystemEntries(src))
        {
            string name = Path.GetFileName(entry);
            if (ShouldSkipEntry(name))
            {
                continue;
            }

            string target = Path.Combine(dest, name);
            if (Directory.Exists(entry))
            {
                if (string.Equals(name, "payload", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(src, AppContext.BaseDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                CopyPayload(entry, target);
            }
            else
            {
                // Skip the installer executable itself.
                if (name.Contains("Setup", StringComparison.OrdinalIgnoreCase) &&
                    name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                try
                {
                    File.Copy(entry, target, overwrite: true);
                }
                catch (IOException)
                {
                    // Locked files are skipped.
                }
            }
        }
    }

    private static readonly string[] SkipNames = { "setup.mode", "INSTALLER_MODE" };

    /// <summary>
    /// Applies to both files and folders. It skips the marker files, .pdb symbol files, and
    /// WebView2 runtime data entries such as names ending in .exe.WebView2 or .dll.WebView2 and
    /// EBWebView.
    /// </summary>
    private static bool ShouldSkipEntry(string name)
    {
        if (SkipNames.Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (name.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.EndsWith(".exe.WebView2", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".dll.WebView2", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "EBWebView", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Writes uninstall.cmd first, so the later size measurement includes it. Then it creates or
    /// overwrites the HKCU Uninstall entry. EstimatedSize is in KB and capped to fit a DWORD. For
    /// example, 52,428,800 bytes gives 51,200.
    /// </summary>
    public static void RegisterWindowsApp(string installDir, string exePath)
    {
        string uninstallScript = Path.Combine(installDir, "uninstall.cmd");
        WriteUninstallScript(uninstallScript, installDir, exePath);

        long estimatedKb = DirSize(installDir) / 1024;
        using var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallKeyName)
            ?? throw new InvalidOperationException("Could not create Uninstall registry key.");

        key.SetValue("DisplayName", "GardaRia");
        key.SetValue("DisplayIcon", exePath);
        key.SetValue("Publisher", "L2 Lanrerix");
        key.SetValue("DisplayVersion", "1.0.0");
        key.SetValue("InstallLocation", installDir);
        // The script path is quoted because installDir may contain spaces. The quiet form passes
        // /S, which makes the script skip its final pause.
        key.SetValue("UninstallString", $"\"{uninstallScript}\"");
        key.SetValue("QuietUninstallString", $"\"{uninstallScript}\" /S");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, estimatedKb), RegistryValueKind.DWord);
    }

    /// <summary>
    /// The script stops the running launcher, deletes both shortcut paths if they exist, and
    /// removes the registry key. It then switches to %TEMP% so the shell's current directory is not
    /// inside the folder that rmdir deletes. The shortcut paths are resolved for the current user
    /// at install time and written into the script as fixed text.
    /// </summary>
    private static void WriteUninstallScript(string scriptPath, string installDir, string exePath)
    {
        string desktopLink = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "GardaRia.lnk");
        string startLink = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            "GardaRia.lnk");

        string[] script =
        {
            "@echo off",
            "setlocal",
            "echo Uninstalling GardaRia...",
            "taskkill /F /IM \"GardaRia.exe\" >nul 2>&1",
            $"if exist \"{desktopLink}\" del /f /q \"{desktopLink}\"",
            $"if exist \"{startLink}\" del /f /q \"{startLink}\"",
            $"reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{UninstallKeyName}\" /f >nul 2>&1",
            "cd /d \"%TEMP%\"",
            $"rmdir /s /q \"{installDir}\"",
            "echo Done.",
            "if /I not \"%~1\"==\"/S\" pause",
        };
        File.WriteAllLines(scriptPath, script);
    }

    /// <summary>
    /// Creates the .lnk file through late-bound COM using dynamic. It throws
    /// InvalidOperationException when WScript.Shell cannot be found or created, and RunInstall
    /// turns that into a warning.
    /// </summary>
    private static void CreateShortcut(string linkPath, string targetExe, string workDir)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell unavailable.");

        dynamic shell = Activator.CreateInstance(shellType)
            ?? throw new InvalidOperationException("Could not create WScript.Shell.");

        dynamic shortcut = shell.CreateShortcut(linkPath);
        shortcut.TargetPath = targetExe;
        shortcut.WorkingDirectory = workDir;
        shortcut.Description = "GardaRia";
        shortcut.IconLocation = targetExe;
        shortcut.Save();
        Marshal.FinalReleaseComObject(shortcut);
        Marshal.FinalReleaseComObject(shell);
    }

    /// <summary>
    /// Finds the drive root of the path, using C:\ when the path is blank, and returns that drive's
    /// free space. The path does not need to exist. It returns -1 when there is no root, the drive
    /// is not ready, or anything throws.
    /// </summary>
    private static long GetAvailableBytes(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(string.IsNullOrWhiteSpace(path) ? "C:\\" : path));
            if (string.IsNullOrEmpty(root))
            {
                return -1;
            }

            var drive = new DriveInfo(root);
            return drive.IsReady ? drive.AvailableFreeSpace : -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Adds up file lengths in all subfolders and skips files whose length cannot be read. Errors
    /// from the enumeration itself propagate to the caller: GetSetupInfo catches them, and
    /// RunInstall records them as a registration warning.
    /// </summary>
    private static long DirSize(string path)
    {
        long total = 0;
        foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            try
            {
                total += new FileInfo(file).Length;
            }
            catch
            {
                // skip locked/missing
            }
        }

        return total;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Any error during deletion is ignored, so a marker that cannot be removed does not
            // stop the install.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// An AvailableBytes value of -1 means free space is unknown. RequiredMb is the rounded-up form
    /// of RequiredBytes.
    /// </summary>
    public readonly record struct SetupInfo(long RequiredBytes, long AvailableBytes, bool PayloadReady, int RequiredMb);
}
