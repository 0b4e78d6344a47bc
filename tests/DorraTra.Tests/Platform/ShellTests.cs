/*
 * Checks the URL and settings-URI gates of ShellLauncher, the byte layout written by IconFile, and
 * owner lookups in the owned file type catalog.
 */
using DorraTra.Platform.Shell;

namespace DorraTra.Tests.Platform;

public class ShellTests
{
    [Fact]
    public void Shell_opens_only_web_links_and_settings_pages()
    {
        // Only http and https pass by default, and the error text names them. A mailto link passes
        // only when allowMailto is set.
        Assert.False(ShellLauncher.TryOpenUrl("file:///etc/passwd", out var error));
        Assert.Contains("http/https", error);
        Assert.True(ShellLauncher.IsAllowedUrl("mailto:a@example.com", allowMailto: true));
        Assert.True(ShellLauncher.IsAllowedUrl("https://example.com/", allowMailto: false));
        // A settings URI carrying a space and a quote is refused. The scheme check ignores case,
        // and web URLs never count as settings URIs.
        Assert.False(ShellLauncher.TryOpenSettingsUri("ms-settings:display \"x", out _));
        Assert.False(ShellLauncher.IsAllowedSettingsUri("https://example.com/"));
        Assert.True(ShellLauncher.IsAllowedSettingsUri("MS-SETTINGS:display"));
    }

    [Fact]
    public void Icon_file_heads_each_png_frame_with_its_size_length_and_offset()
    {
        using var ms = new MemoryStream();
        IconFile.WriteIco(ms, [256, 16], [[1, 2, 3], [4]]);
        var ico = ms.ToArray();

        // The file is a 6-byte header with the frame count at offset 4, one 16-byte entry per
        // frame, then the frame bytes. Width 256 is stored as 0. The first entry holds length 3 at
        // offset 14 and data offset 38 (6 + 2 × 16) at offset 18. The second entry's data offset,
        // at 34, is 38 + 3 = 41.
        Assert.Equal(6 + 32 + 4, ico.Length);
        Assert.Equal(2, BitConverter.ToUInt16(ico, 4));
        Assert.Equal((0, 16), (ico[6], ico[22]));
        Assert.Equal((3, 38, 41), (BitConverter.ToInt32(ico, 14), BitConverter.ToInt32(ico, 18), BitConverter.ToInt32(ico, 34)));
        Assert.Equal(4, ico[^1]);
    }

    [Fact]
    public void File_type_catalog_gives_each_type_its_owners_and_none_to_unassociated_ones()
    {
        // The extension lookup ignores case, so ".FLOW" finds the owners.
        Assert.Equal(["Flow", "FlowAtelier"], OwnedFileTypeCatalog.OwnersOf(".FLOW"));
        Assert.Empty(OwnedFileTypeCatalog.NotAssociated.Keys.SelectMany(OwnedFileTypeCatalog.OwnersOf));
    }
}
