/*
 * Checks that InstallProgress reads "progress:done:total" messages whose counts were cut to 32
 * bits, and recovers full byte counts near a 5 GiB expected size. Each test feeds one instance in
 * order, so earlier messages limit what later ones may report.
 */
using Xunit;

namespace IxvoTro.InstallerStudio.Tests;

public class InstallProgressTests
{
    private const long GiB = 1L << 30;
    private const long Expected = 5 * GiB;

    /// <summary>
    /// The uint casts wrap at 4 GiB, so 4.5 GiB is sent as 0.5 GiB.
    /// </summary>
    private static string Message(long done, long total) => "progress:" + (uint)done + ":" + (uint)total;

    [Fact]
    public void ReadsBytesAcrossTheWrapNearTheExpectedTotal()
    {
        var progress = new InstallProgress(Expected);
        var total = Expected + 4096;
        Assert.True(progress.TryRead(Message(3 * GiB, total), out var fraction));
        Assert.Equal(3 * GiB / (double)total, fraction, 6);
        Assert.True(progress.TryRead(Message(9 * GiB / 2, total), out fraction));
        Assert.Equal(9 * GiB / 2 / (double)total, fraction, 6);
        Assert.True(progress.TryRead(Message(total, total), out fraction));
        // A finished copy is capped at .99 rather than 1.
        Assert.Equal(.99, fraction);
    }

    [Fact]
    public void RefusesGoingBackAnotherTotalAndMalformedMessages()
    {
        var progress = new InstallProgress(Expected);
        Assert.True(progress.TryRead(Message(3 * GiB, Expected), out _));
        Assert.True(progress.TryRead(Message(9 * GiB / 2, Expected), out _));
        // Each message is refused: 4 GiB after 4.5 GiB goes backwards, then a changed total, done
        // past total, and malformed or foreign messages.
        foreach (var message in new[]
        {
            Message(4 * GiB, Expected), Message(9 * GiB / 2, Expected + 2 * (1L << 20)),
            Message(Expected + 1, Expected), "progress:1", "progress:x:1", "progress:+1:1", "copying:1:1",
        })
            Assert.False(progress.TryRead(message, out _), message);
    }
}
