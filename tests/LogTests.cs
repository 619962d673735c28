/*
 * Checks that Util.Log reaches Program.log only between Module1.BeginLog and EndLog, as one dated
 * line.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class LogTests
{
  [Fact]
  public void LogWritesDatedLinesOnlyWhileOpen()
  {
    // Deleting the file first means the single line read back can only come from this test.
    File.Delete("Program.log");
    Util.Log("before the log is open");
    Module1.BeginLog();
    Util.Log("a line for the log test");
    Module1.EndLog();
    Util.Log("after the log is closed");

    string[] lines = File.ReadAllLines("Program.log");
    Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d a line for the log test$"), Assert.Single(lines));
  }
}
