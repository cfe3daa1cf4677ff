/*
 * Checks that both window images are embedded in the InstallerOptions assembly and begin with the
 * eight-byte PNG signature. It requires a full eight-byte read, so a truncated resource fails.
 */
using Xunit;

namespace IxvoTro.InstallerStudio.Tests;

public class ResourceTests
{
    [Theory]
    [InlineData("scenes.png")]
    [InlineData("logo.png")]
    public void WindowArtIsEmbeddedAsPng(string name)
    {
        using var stream = typeof(InstallerOptions).Assembly.GetManifestResourceStream(name);
        Assert.NotNull(stream);
        var header = new byte[8];
        Assert.Equal(8, stream!.Read(header, 0, 8));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, header);
    }
}
