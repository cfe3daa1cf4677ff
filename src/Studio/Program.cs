/*
 * Runs a WPF installer front end that either renders preview screenshots of its window states or
 * parses command-line arguments naming an installer executable, a registry subkey, a version, the
 * required space and an optional main executable name. The options resolve an existing install
 * location from the per-user or machine registry, validate the destination and build the arguments
 * for a silent worker run of that installer. InstallSession checks free space, opens a named pipe
 * limited to the current user, SYSTEM and Administrators, and launches the worker, elevated for
 * all-users installs. It acts only on pipe messages from the worker's process id. Success needs
 * exit code zero, an "installed" receipt and matching registry and file checks, while
 * InstallProgress rebuilds 64-bit byte counts from 32-bit reports.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace IxvoTro.InstallerStudio;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Preview mode applies with no arguments at all, or when the first argument is
        // "--preview"; it uses fixed sample options instead of parsing.
        var preview = args.Length == 0 || args[0] == "--preview";
        InstallerWindow window;
        try
        {
            var options = preview
                ? new InstallerOptions { Version = "设计预览", Destination = @"D:\IxvoTro" }
                : InstallerOptions.Parse(args);
            window = new InstallerWindow(options, preview);
        }
        catch
        {
            // Any failure while parsing options or building the window, including an
            // OverflowException from Parse, ends the process with 64 before any UI appears.
            return 64;
        }
        // "--preview" followed by an output folder renders each named state to "<state>.png" and
        // exits without showing the window.
        if (preview && args.Length == 2)
        {
            Directory.CreateDirectory(args[1]);
            foreach (var state in new[] { "ready", "settings", "device", "records", "plugins", "complete", "error" })
            {
                window.CaptureState(state);
                window.Stage.Measure(new Size(1120, 700));
                window.Stage.Arrange(new Rect(0, 0, 1120, 700));
                window.Stage.UpdateLayout();
                // At 144 DPI, 1.5 times the 96 DPI default, the 1120×700 layout fills 1680×1050
                // pixels exactly.
                var bmp = new RenderTargetBitmap(1680, 1050, 144, 144, PixelFormats.Pbgra32);
                bmp.Render(window.Stage);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                using var stream = File.Create(Path.Combine(args[1], state + ".png"));
                encoder.Save(stream);
            }
            return 0;
        }
        var app = new System.Windows.Application();
        app.Run(window);
        // The window's Result becomes the process exit code once the window closes.
        return window.Result;
    }
}

internal sealed class InstallerOptions
{
    public string Installer = null!;
    public string RegistryKey = null!;
    public string Version = null!;
    public string Destination = null!;
    public bool AllUsers;
    public bool Existing;
    public bool DesktopShortcut = true;
    public string ExecutableName = "IxvoTro.exe";
    public long RequiredBytes;

    /// <summary>
    /// Expects the installer path, a subkey under "Software\", the version, the required size in
    /// KiB and an optional executable file name.
    /// </summary>
    public static InstallerOptions Parse(string[] args)
    {
        if (args.Length is not (4 or 5) || !File.Exists(args[0]) ||
            !args[1].StartsWith(@"Software\", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("安装参数不完整，请重新打开安装包。");
        // The size arrives in KiB, so 2048 becomes 2097152 bytes; the checked multiplication
        // throws on overflow instead of wrapping.
        if (!long.TryParse(args[3], out var requiredKiB) || requiredKiB <= 0)
            throw new ArgumentException("无法确认安装所需空间。");
        var o = new InstallerOptions { Installer = Path.GetFullPath(args[0]), RegistryKey = args[1], Version = args[2], RequiredBytes = checked(requiredKiB * 1024) };
        if (args.Length == 5)
        {
            // The name must be a bare file name with no directory part and must end in ".exe".
            if (string.IsNullOrWhiteSpace(args[4]) || args[4] != Path.GetFileName(args[4]) ||
                args[4].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                !args[4].EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("主程序文件名无效。");
            o.ExecutableName = args[4];
        }
        var current = o.ReadInstallLocation(false);
        var machine = o.ReadInstallLocation(true);
        // A per-user registration wins when both exist, so AllUsers is set only when the machine
        // registration alone is present.
        o.AllUsers = current is null && machine is not null;
        o.Existing = current is not null || machine is not null;
        o.Destination = current ?? machine ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "IxvoTro");
        return o;
    }

    public string? ReadInstallLocation(bool allUsers)
    {
        using var baseKey = RegistryKeyBase(allUsers);
        using var key = baseKey.OpenSubKey(RegistryKey);
        // Returns null when the key or value is missing, is not a string, or is blank.
        return key?.GetValue("InstallLocation") is string path && !string.IsNullOrWhiteSpace(path) ? path : null;
    }

    private static Microsoft.Win32.RegistryKey RegistryKeyBase(bool allUsers) => Microsoft.Win32.RegistryKey.OpenBaseKey(
        allUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

    /// <summary>
    /// Accepts only drive-letter paths such as "D:\IxvoTro", so UNC, relative, quoted, '%' and
    /// forward-slash forms are rejected before any normalization.
    /// </summary>
    public static string ValidateDestination(string value, bool trustedRecovery = false)
    {
        if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(new[] { '"', '\r', '\n', '\0', '/', '%' }) >= 0 || value.Length < 4 ||
            !char.IsLetter(value[0]) || value[1] != ':' || value[2] != '\\')
            throw new ArgumentException("请选择本地磁盘中的完整安装目录。");
        // A drive root such as "D:\" trims to "D:" of length 2 and is refused by the next check.
        var full = Path.GetFullPath(value).TrimEnd('\\');
        if (full.Length > 180 || full.Length <= 3 || full.EndsWith(".") || full.EndsWith(" "))
            throw new ArgumentException("请选择较短的专用目录，不要直接安装到磁盘根目录。");
        // Segments are checked on the raw input, so doubled backslashes (empty segments) and ".."
        // (ends in '.') are both rejected.
        var relative = value.Substring(3).TrimEnd('\\');
        foreach (var part in relative.Split('\\'))
            if (part.Length == 0 || part.EndsWith(".") || part.EndsWith(" ") || part.Contains(":"))
                throw new ArgumentException("安装目录包含不支持的名称。");
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
        if (full.Equals(windows, StringComparison.OrdinalIgnoreCase) ||
            full.StartsWith(windows + '\\', StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("不能安装到 Windows 系统目录。");
        var protectedRoots = new[]
        {
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.LocalApplicationData
        };
        foreach (var root in protectedRoots)
            if (full.Equals(Environment.GetFolderPath(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("请在此位置下选择 IxvoTro 专用目录。");
        // Walks from the target through every existing ancestor up to the drive root and rejects
        // any junction or symbolic link on the way.
        for (var parent = new DirectoryInfo(full); parent is not null; parent = parent.Parent)
            if (parent.Exists && (parent.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new ArgumentException("安装目录不能位于目录链接中，请选择真实目录。");
        if (File.Exists(full)) throw new ArgumentException("此路径已被文件占用。");
        // A non-empty existing directory passes only if it holds both fixed file names below,
        // unless trustedRecovery skips this check.
        if (!trustedRecovery && Directory.Exists(full) && Directory.GetFileSystemEntries(full).Length > 0 &&
            (!File.Exists(Path.Combine(full, "IxvoTro.exe")) || !File.Exists(Path.Combine(full, "Uninstall IxvoTro.exe"))))
            throw new ArgumentException("此目录已有其他文件，请选择空目录或现有 IxvoTro 目录。");
        return full;
    }

    /// <summary>
    /// The first pass only normalizes, with the contents check skipped. The second pass skips that
    /// check too when the target equals RecoveryDestination or the registered location for the
    /// chosen scope.
    /// </summary>
    public string ValidateForInstall()
    {
        var target = ValidateDestination(Destination, true);
        var expected = ReadInstallLocation(AllUsers);
        var trustedRecovery = string.Equals(target, RecoveryDestination, StringComparison.OrdinalIgnoreCase) ||
            expected is not null && string.Equals(target, Path.GetFullPath(expected).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        return ValidateDestination(target, trustedRecovery);
    }

    /// <summary>
    /// Run sets this once a worker has started, so a retry into a directory filled by an earlier
    /// attempt is not refused as occupied.
    /// </summary>
    internal string? RecoveryDestination;

    /// <summary>
    /// The channel must be 32 lowercase hex digits, the Guid "N" form, and "/D=" is placed last.
    /// The destination is re-normalized here without the contents check.
    /// </summary>
    public static string WorkerArguments(string destination, bool allUsers, string channel, bool desktopShortcut = true)
        => "/S /" + (allUsers ? "allusers" : "currentuser") +
           (desktopShortcut ? "" : " --no-desktop-shortcut") +
           " --studio-channel=" + (Regex.IsMatch(channel, @"\A[0-9a-f]{32}\z") ? channel : throw new ArgumentException("Invalid installer channel")) +
           " /D=" + ValidateDestination(destination, true);

    public bool VerifyInstalled() => InstalledDiagnostic() == "OK";

    /// <summary>
    /// Returns "OK" or the first failing reason. Destination must already be normalized, because it
    /// is compared with the trimmed full registry path.
    /// </summary>
    public string InstalledDiagnostic()
    {
        var location = ReadInstallLocation(AllUsers);
        if (location is null || !string.Equals(Path.GetFullPath(location).TrimEnd('\\'), Destination, StringComparison.OrdinalIgnoreCase))
            return "安装登记目录不匹配";
        if (!File.Exists(Path.Combine(Destination, ExecutableName))) return "IxvoTro 主程序文件缺失";
        if (!File.Exists(Path.Combine(Destination, "Uninstall " + ExecutableName))) return "卸载程序文件缺失";
        if (!string.IsNullOrEmpty(Version) && Version != "0.0.0-test")
        {
            var actual = FileVersionInfo.GetVersionInfo(Path.Combine(Destination, ExecutableName)).ProductVersion;
            if (actual != Version && actual != Version + ".0") return "主程序版本与本次安装不匹配";
        }
        return "OK";
    }
}

/// <summary>
/// Reads "progress:&lt;done&gt;:&lt;total&gt;" messages that carry only the low 32 bits of each
/// byte count and rebuilds full values from the expected size and the last accepted count.
/// </summary>
internal sealed class InstallProgress
{
    private const long Word = 1L << 32;
    private readonly long expected;
    private long completed;

    public InstallProgress(long expectedBytes) => expected = expectedBytes;

    public bool TryRead(string message, out double fraction)
    {
        fraction = 0;
        var parts = message.Split(':');
        if (parts.Length != 3 || parts[0] != "progress" ||
            !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var completedLow) ||
            !uint.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var totalLow))
            return false;
        // Adds the multiple of 2^32 that brings the low word closest to expected, never below
        // zero. For expected 5368709120 and totalLow 1073741824:
        // (5368709120−1073741824)/4294967296 = 1, giving 5368709120.
        var candidate = totalLow + Math.Max(0L, (long)Math.Round((expected - totalLow) / (double)Word)) * Word;
        // The rebuilt total must lie within 1 MiB of the expected size.
        if (candidate <= 0 || Math.Abs(candidate - expected) > 1 << 20) return false;
        // Keeps the high word of the last accepted count. A drop of more than 2^31 counts as a
        // wrap: from 4294967000 with low word 500, value 500 becomes 4294967796.
        var value = completed / Word * Word + completedLow;
        if (value < completed && completed - value > 1L << 31) value += Word;
        // Counts that go backwards or exceed the total are ignored, and completed stays unchanged.
        if (value < completed || value > candidate) return false;
        completed = value;
        fraction = Math.Min(.99, completed / (double)candidate);
        return true;
    }
}

internal sealed class InstallSession : IDisposable
{
    public event Action<string>? Phase;
    public event Action<double>? Progress;

    private readonly InstallerOptions options;
    /// <summary>
    /// Random suffix shared with the worker only through its arguments, naming this session's pipe.
    /// </summary>
    private readonly string channel = Guid.NewGuid().ToString("N");
    private readonly object gate = new();
    /// <summary>
    /// Listen waits on this before judging any message; Run completes it with the worker's pid, or
    /// with 0 in its finally block.
    /// </summary>
    private readonly TaskCompletionSource<uint> workerIdentity = new();
    private NamedPipeServerStream? pipe;
    private bool disposed;
    private uint receiptPid;
    private string? pipeError;
    private InstallProgress? progress;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle handle, out uint pid);

    public InstallSession(InstallerOptions options) => this.options = options;

    private NamedPipeServerStream NewPipe()
    {
        var security = new PipeSecurity();
        // Inherited rules are dropped, leaving only the three explicit grants below.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return new NamedPipeServerStream("IxvoTroInstaller-" + channel, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 256, 256, security);
    }

    /// <summary>
    /// Serves one client at a time on the single pipe instance. It reads up to 64 bytes until the
    /// client closes, then treats the whole text as one message.
    /// </summary>
    private async Task Listen()
    {
        try
        {
            while (!disposed)
            {
                var stream = pipe!;
                await Task.Factory.FromAsync(stream.BeginWaitForConnection, stream.EndWaitForConnection, null);
                uint clientPid = 0;
                if (!GetNamedPipeClientProcessId(stream.SafePipeHandle, out clientPid)) clientPid = 0;
                var buffer = new byte[64];
                int count = 0;
                while (count < buffer.Length)
                {
                    int read = await stream.ReadAsync(buffer, count, buffer.Length - count);
                    if (read <= 0) break;
                    count += read;
                }
                var message = Encoding.ASCII.GetString(buffer, 0, count);
                // Messages that arrive before the worker starts wait here. A pid of 0, from a
                // failed lookup or a failed start, never matches.
                var workerPid = await workerIdentity.Task;
                if (clientPid != 0 && clientPid == workerPid)
                {
                    if (message == "installed") lock (gate) receiptPid = clientPid;
                    // "extracting" resets the progress tracker, so progress reports are ignored
                    // until it has been seen.
                    if (message == "extracting") progress = new InstallProgress(options.RequiredBytes);
                    if (progress is not null && progress.TryRead(message, out var progressFraction)) Progress?.Invoke(progressFraction);
                    if (message is "preparing" or "extracting" or "copying" or "installed") Phase?.Invoke(message);
                }
                // Disconnecting frees the single instance for the worker's next connection.
                stream.Disconnect();
            }
        }
        catch (ObjectDisposedException) { }
        catch (IOException ex) { if (!disposed) pipeError = ex.Message; }
    }

    /// <summary>
    /// Order matters: validate, check space, create the pipe and start listening before launching,
    /// publish the worker pid, then wait and verify.
    /// </summary>
    public async Task Run()
    {
        options.Destination = options.ValidateForInstall();
        var drive = new DriveInfo(Path.GetPathRoot(options.Destination)!);
        // Requires 256 MiB of headroom beyond the required size.
        if (!drive.IsReady || drive.AvailableFreeSpace < options.RequiredBytes + 256 * 1024 * 1024)
            throw new IOException("安装磁盘空间不足，请释放空间或选择其他目录。");
        pipe = NewPipe();
        var listener = Listen();
        Exception? failure = null;
        try
        {
            var start = new ProcessStartInfo(options.Installer,
                InstallerOptions.WorkerArguments(options.Destination, options.AllUsers, channel, options.DesktopShortcut))
            { UseShellExecute = true };
            // The shell is used so the "runas" verb can request elevation for a machine-wide
            // install.
            if (options.AllUsers) start.Verb = "runas";
            using var worker = Process.Start(start) ?? throw new IOException("无法启动安装程序。");
            workerIdentity.TrySetResult((uint)worker.Id);
            options.RecoveryDestination = options.Destination;
            await Task.Run(worker.WaitForExit);
            // Allows up to 20 × 100 ms = 2 s after exit for Listen to record the "installed"
            // receipt.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                lock (gate) if (receiptPid == worker.Id) break;
                await Task.Delay(100);
            }
            bool workerReceipt;
            lock (gate) workerReceipt = receiptPid == worker.Id;
            var fileDiagnostic = options.InstalledDiagnostic();
            if (!IsComplete(worker.ExitCode, workerReceipt, fileDiagnostic == "OK"))
                throw new IOException("安装未完成。退出码：" + worker.ExitCode +
                    "；完成回执：" + (workerReceipt ? "已确认" : "未收到匹配的安装进程回执") +
                    "；文件检查：" + fileDiagnostic +
                    (pipeError is null ? "" : "；状态通道异常：" + pipeError));
        }
        catch (Exception ex) { failure = ex; }
        finally
        {
            // Unblocks Listen if the worker never started; Dispose then closes the pipe to end its
            // wait.
            workerIdentity.TrySetResult(0);
            Dispose();
        }
        // The listener is awaited before any failure is rethrown, and the rethrow keeps the
        // original stack trace.
        await listener;
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    internal static bool IsComplete(int exitCode, bool workerReceipt, bool registeredFiles)
        => exitCode == 0 && workerReceipt && registeredFiles;

    /// <summary>
    /// The flag is set before the pipe is closed, so the resulting IOException in Listen is not
    /// recorded as a channel error.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        pipe?.Dispose();
    }
}
