/*
 * Appends dated lines to Program.log. The parameterless b opens the file for appending, b(line)
 * writes only while it is open, and a closes it. All three use one shared writer under one lock,
 * so a line logged before opening or after closing is dropped.
 */
using System;
using System.IO;

/// <summary>
/// The program's log, Program.log in the working directory: one dated line per entry.
/// </summary>
internal static class eval_c6
{
  private static readonly object s_lock = new object();
  private static StreamWriter s_writer = null;

  internal static void b()
  {
    lock (s_lock)
    {
      if (s_writer == null)
      {
        s_writer = new StreamWriter("Program.log", true);
        // AutoFlush puts each line on disk as soon as it is written.
        s_writer.AutoFlush = true;
      }
    }
  }

  internal static void b(string line)
  {
    lock (s_lock)
    {
      if (s_writer != null)
      {
        s_writer.WriteLine(string.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2} {6}",
          Module1.CurrentYear(), Module1.CurrentMonth(), Module1.CurrentDay(),
          Module1.CurrentHour(), Module1.CurrentMinute(), Module1.CurrentSecond(), line));
      }
    }
  }

  internal static void a()
  {
    lock (s_lock)
    {
      if (s_writer != null)
      {
        s_writer.Close();
        s_writer = null;
      }
    }
  }
}
