/*
 * Exercises the logging library: one test points the shared Logger singleton at a fresh temporary
 * directory with file output only, logs a warning and polls the CSV log files for it, and the
 * other checks exception descriptions and CSV row text. Sharing the "logger" collection keeps
 * xUnit from running these tests in parallel with others in it.
 */
using System.Reflection;
using RALRAREX.Logging;
using RALRAREX.Logging.Logging;
using Xunit;

namespace Melmera.Tests;

[Collection("logger")]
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

        // The worker writes and flushes the file in the background.
        var text = "";
        // Polls up to 50 times at 100 ms, about 5 seconds, and stops as soon as the text shows up.
        for (var i = 0; i < 50 && !text.Contains("a record from the test"); i++)
        {
            Thread.Sleep(100);
            text = string.Concat(Directory.GetFiles(root, "*.log.csv", SearchOption.AllDirectories).Select(f =>
            {
                using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                return reader.ReadToEnd();
            }));
        }

        // Stopping before the assertion means a failed check still leaves the logger stopped.
        Logger.Stop();
        Assert.Contains("a record from the test", text);
    }

    [Fact]
    public void LoggedExceptionsAndCsvRowsKeepEveryPart()
    {
        // A type-load exception whose loader-exception list has empty entries is still described.
        var typeLoad = new ReflectionTypeLoadException([typeof(string), null], [null, new FileNotFoundException("gone.dll")]);
        Assert.Contains("gone.dll", LogProvider.BuildExceptionMessagesAndInfos(typeLoad));

        // Leading empty values keep their columns.
        var row = new CSVRow();
        row.Values.AddRange(["", "b", "c"]);
        // The leading empty value still yields a separator, so the row keeps its three columns.
        Assert.Equal(",b,c", row.GetRow());
    }
}
