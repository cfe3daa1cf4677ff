/*
 * Tests InstallerOptions parsing, destination checks, worker command lines and install
 * verification against a real registry key and folder. Each test instance gets a fresh temp folder
 * holding an empty setup.exe and a unique key under HKCU\Software, and Dispose removes both.
 * Register writes the InstallLocation that Parse and InstalledDiagnostic read.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace IxvoTro.InstallerStudio.Tests;

public sealed class InstallerOptionsTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ixvotro-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string key = @"Software\IxvoTroTest-" + Guid.NewGuid().ToString("N");
    private readonly string installer;

    public InstallerOptionsTests()
    {
        installer = Path.Combine(folder, "setup.exe");
        File.WriteAllText(installer, "");
    }

    public void Dispose()
    {
        // The false argument lets cleanup pass when a test never created the key.
        Registry.CurrentUser.DeleteSubKeyTree(key, false);
        Directory.Delete(folder, true);
    }

    private void Register(string location)
    {
        using var registered = Registry.CurrentUser.CreateSubKey(key);
        registered.SetValue("InstallLocation", location);
    }

    [Fact]
    public void ParseTakesArgumentsAndFindsExistingInstall()
    {
        // The fourth argument is a size in KiB, so 2048 becomes 2048 * 1024 bytes. Without a fifth
        // argument, the executable name defaults to IxvoTro.exe.
        var fresh = InstallerOptions.Parse(new[] { installer, key, "1.2.3", "2048" });
        Assert.Equal((installer, "1.2.3", 2048L * 1024, "IxvoTro.exe", false), (fresh.Installer, fresh.Version, fresh.RequiredBytes, fresh.ExecutableName, fresh.Existing));
        Register(folder);
        var upgrade = InstallerOptions.Parse(new[] { installer, key, "1.2.3", "2048", "Main.exe" });
        Assert.Equal((true, false, folder, "Main.exe"), (upgrade.Existing, upgrade.AllUsers, upgrade.Destination, upgrade.ExecutableName));
    }

    [Fact]
    public void ParseRefusesBadArguments()
    {
        // Refused in turn: too few arguments, a missing installer, a key outside Software, a zero
        // size, and an executable name with a folder or without .exe.
        foreach (var args in new[]
        {
            new[] { installer, key, "1.2.3" },
            new[] { Path.Combine(folder, "missing.exe"), key, "1.2.3", "2048" },
            new[] { installer, @"System\IxvoTro", "1.2.3", "2048" },
            new[] { installer, key, "1.2.3", "0" },
            new[] { installer, key, "1.2.3", "2048", "bin/Main.exe" },
            new[] { installer, key, "1.2.3", "2048", "Main.dll" },
        })
            Assert.Throws<ArgumentException>(() => InstallerOptions.Parse(args));
    }

    /// <summary>
    /// The first message covers an empty value, a quote, forward slashes, an environment variable
    /// and a bare drive root. The second covers segments ending in a dot or space, an empty segment
    /// and a colon inside a name.
    /// </summary>
    [Theory]
    [InlineData("", "请选择本地磁盘中的完整安装目录。")]
    [InlineData("C:\\Ixvo\"Tro", "请选择本地磁盘中的完整安装目录。")]
    [InlineData("C:/IxvoTro", "请选择本地磁盘中的完整安装目录。")]
    [InlineData("C:\\%TEMP%", "请选择本地磁盘中的完整安装目录。")]
    [InlineData("D:\\", "请选择本地磁盘中的完整安装目录。")]
    [InlineData("C:\\Ixvo.\\Tro", "安装目录包含不支持的名称。")]
    [InlineData("C:\\Ixvo \\Tro", "安装目录包含不支持的名称。")]
    [InlineData("C:\\Ixvo\\\\Tro", "安装目录包含不支持的名称。")]
    [InlineData("C:\\Ixvo:Tro", "安装目录包含不支持的名称。")]
    public void ValidateDestinationRefusesBadFolders(string value, string message)
        => Assert.Equal(message, Assert.Throws<ArgumentException>(() => InstallerOptions.ValidateDestination(value)).Message);

    [Fact]
    public void WorkerArgumentsCarryScopeShortcutChannelAndFolder()
    {
        var channel = Guid.NewGuid().ToString("N");
        // The /D= part comes last and holds the path as ValidateDestination returns it.
        var target = " /D=" + InstallerOptions.ValidateDestination(@"C:\IxvoTro", true);
        Assert.Equal("/S /allusers --no-desktop-shortcut --studio-channel=" + channel + target,
            InstallerOptions.WorkerArguments(@"C:\IxvoTro", true, channel, false));
        Assert.Equal("/S /currentuser --studio-channel=" + channel + target,
            InstallerOptions.WorkerArguments(@"C:\IxvoTro", false, channel));
        // The channel must match the lowercase form that Guid "N" formatting gives, and the
        // uppercase form throws.
        Assert.Throws<ArgumentException>(() => InstallerOptions.WorkerArguments(@"C:\IxvoTro", false, channel.ToUpperInvariant()));
    }

    [Fact]
    public void InstallIsCompleteOnlyWithRegisteredFilesReceiptAndExitCode()
    {
        var options = new InstallerOptions { RegistryKey = key, Destination = folder, Version = "0.0.0-test" };
        // The checks run in order: a registered location other than Destination, then a missing
        // main executable, then a missing uninstaller. Each step fixes one fault so the next check
        // is reached.
        Register(Path.GetTempPath());
        Assert.Equal("安装登记目录不匹配", options.InstalledDiagnostic());
        Register(folder);
        Assert.Equal("IxvoTro 主程序文件缺失", options.InstalledDiagnostic());
        File.WriteAllText(Path.Combine(folder, "IxvoTro.exe"), "");
        Assert.Equal("卸载程序文件缺失", options.InstalledDiagnostic());
        File.WriteAllText(Path.Combine(folder, "Uninstall IxvoTro.exe"), "");
        // IsComplete needs exit code 0 and both flags true, and any one failing gives false.
        Assert.True(InstallSession.IsComplete(0, true, options.VerifyInstalled()));
        Assert.False(InstallSession.IsComplete(2, true, true));
        Assert.False(InstallSession.IsComplete(0, false, true));
        Assert.False(InstallSession.IsComplete(0, true, false));
    }
}
