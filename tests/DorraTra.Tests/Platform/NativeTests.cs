/*
 * Checks that EmbeddedNativeLibrary reports why loading failed instead of throwing. It gives
 * Missing when the resource is absent and LoadFailed when the extracted file is not a loadable
 * library.
 */
using DorraTra.Core.Paths;
using DorraTra.Platform.Native;

namespace DorraTra.Tests.Platform;

public class NativeTests
{
    [Fact]
    public void A_missing_or_unloadable_embedded_library_reports_why()
    {
        var missing = new EmbeddedNativeLibrary(typeof(NativeTests).Assembly, "none.dll", "dorratra-none.dll", "DorraTra.Tests", "dorratra-none");
        Assert.False(missing.EnsureLoaded());
        Assert.Equal(NativeLoadFailure.Missing, missing.Failure);

        // A resource that is not a native library is extracted, then refused by the loader.
        var folder = Path.Combine(FlowFolders.LocalRoot, "DorraTra.Tests.Native");
        try
        {
            // A .resources manifest serves as a file the loader rejects. The extraction folder it
            // creates under LocalRoot is deleted in finally.
            var owner = typeof(DorraTra.Platform.Resources.SageText).Assembly;
            var bad = new EmbeddedNativeLibrary(owner, "DorraTra.Platform.Resources.SageText.resources", "dorratra-bad.so", "DorraTra.Tests.Native", "dorratra-bad");
            Assert.False(bad.EnsureLoaded());
            Assert.Equal(NativeLoadFailure.LoadFailed, bad.Failure);
            Assert.False(bad.IsLoaded);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
    }
}
