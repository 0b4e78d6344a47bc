using DorraTra.Core.Logging;

namespace DorraTra.Tests.Core;

public class LoggingTests
{
    [Fact]
    public void DiagLog_bootstrapped_to_a_file_writes_warnings_and_errors_with_their_area()
    {
        var dir = Directory.CreateTempSubdirectory("diaglog-");
        var path = Path.Combine(dir.FullName, "app.log");
        try
        {
            DiagLog.Bootstrap("Tests", path);
            DiagLog.Warn("Sync", "disk almost full");
            DiagLog.Error("Upload", new IOException("share gone"));

            var text = File.ReadAllText(path);
            Assert.Contains("[WARN] [Sync] disk almost full", text);
            Assert.Contains("[ERR ] [Upload] IOException: share gone", text);
        }
        finally { dir.Delete(recursive: true); }
    }
}
