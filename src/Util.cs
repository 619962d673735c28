/*
 * Forwards log lines to eval_c6.b; calls to LogDebug are compiled away unless DEBUG is defined.
 */
using System.Diagnostics;

static class Util {
  public static void Log(string line)
  {
    eval_c6.b(line);
  }

  [Conditional("DEBUG")]
  public static void LogDebug(string line)
  {
    eval_c6.b(line);
  }
}
