using RALRAREX.Logging.Logging;
using Xunit;

namespace Melmera.Tests;

public class LoggerTests
{
    [Fact]
    public void LoggerWritesARecordToItsFile()
    {
        var root = Directory.CreateTempSubdirectory("melmera-log").FullName;
        Logger.Instance.LogToConsoleEnabled = false;
        Logger.Instance.LogToFileEnabled = true;
        Logger.Instance.SetBaseDirectoryOverride(root);
        Logger.Instance.Start("logs");
        Logger.Log("a record from the test", LogRecordType.Warning);
        Logger.Stop();

        var text = string.Concat(Directory.GetFiles(Path.Combine(root, "logs"), "*.log.csv", SearchOption.AllDirectories).Select(File.ReadAllText));
        Assert.Contains("a record from the test", text);
    }
}
