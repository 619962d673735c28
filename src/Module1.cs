/*
 * Holds native string helpers, case-insensitive and wildcard byte-string matching, clock and
 * user-name accessors, and the program entry point. Main runs logging setup, startup, the
 * scheduler, the service and logging teardown in that order, each delegated to another class.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

internal static class Module1
{
  /// <summary>
  /// ThisCall passes target as the instance pointer, and the native function's return value is
  /// passed back unchanged.
  /// </summary>
  [DllImport("libstdc++.so.6", CallingConvention = CallingConvention.ThisCall, EntryPoint = "_ZNSt7__cxx1112basic_stringIcSt11char_traitsIcESaIcEEaSEPKc", SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  public static unsafe extern eval_dk* AssignNativeString(eval_dk* target, byte* text);

  [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "tolower", SetLastError = true)]
  [SuppressUnmanagedCodeSecurity]
  public static extern int ToLower(int character);

  /// <summary>
  /// Scans forward and returns a pointer to the first position where the whole zero-terminated
  /// pattern matches, comparing through ToLower; an empty pattern never matches and yields null.
  /// </summary>
  internal static unsafe byte* FindIgnoreCase(byte* text, byte* pattern)
  {
    for (byte* start = text; *start != 0; start++)
    {
      while (*start != 0 && ToLower(*start) != ToLower(*pattern))
      {
        start++;
      }

      if (0 == *start)
      {
        return null;
      }

      // A failed partial match falls back to the outer loop, which resumes one byte after start.
      byte* expected = pattern;
      byte* candidate = start;
      while (ToLower(*candidate) == ToLower(*expected))
      {
        candidate++;
        expected++;
        if (0 == *expected)
        {
          return start;
        }
      }
    }

    return null;
  }

  /// <summary>
  /// Same search, but no byte at or past end is read from text, so a match running into end fails.
  /// </summary>
  internal static unsafe byte* FindIgnoreCase(byte* text, byte* pattern, byte* end)
  {
    for (byte* start = text; start < end && *start != 0; start++)
    {
      while (start < end && *start != 0 && ToLower(*start) != ToLower(*pattern))
      {
        start++;
      }

      if (start >= end || 0 == *start)
      {
        return null;
      }

      byte* expected = pattern;
      byte* candidate = start;
      while (candidate < end && ToLower(*candidate) == ToLower(*expected))
      {
        candidate++;
        expected++;
        if (0 == *expected)
        {
          return start;
        }
      }
    }

    return null;
  }

  internal static byte ToLowerAscii(byte character)
  {
    // Shifts only ASCII upper-case letters by 32; all other bytes, including non-ASCII ones, pass
    // through unchanged.
    if (character >= 65 && character <= 90)
    {
      return (byte)(character + 32);
    }

    return character;
  }

  internal static unsafe void CopyToNativeString(string text, eval_dk* target)
  {
    byte* buffer = (byte*)Marshal.StringToHGlobalAnsi(text).ToPointer();
    // The ANSI buffer is freed as soon as this returns, so target must not keep the pointer.
    AssignNativeString(target, buffer);
    Marshal.FreeHGlobal(new IntPtr(buffer));
  }

  internal static bool CharsEqualIgnoreCase(byte first, byte second)
  {
    return ToLower(first) == ToLower(second);
  }

  /// <summary>
  /// Returns 1 when text matches pattern, where byte 37 matches any run of bytes and every other
  /// byte must match exactly, case-sensitively. For pattern "a%c" and text "abc", 'b' fails against
  /// 'c', the retry restarts at text "c", and the result is 1.
  /// </summary>
  internal static unsafe int MatchWildcard(byte* pattern, byte* text)
  {
    byte* retryText = null;
    byte* retryPattern = null;

    // Bytes before the first wildcard must match one to one, with no backtracking.
    while (*text != 0 && *pattern != 37)
    {
      if (*pattern != *text)
      {
        return 0;
      }

      pattern++;
      text++;
    }

    while (*text != 0)
    {
      if (*pattern == 37)
      {
        pattern++;
        if (*pattern == 0)
        {
          return 1;
        }

        // Records where to restart the pattern, and the next text position to try, if a later byte
        // fails.
        retryPattern = pattern;
        retryText = text + 1;
      }
      else if (*pattern == *text)
      {
        pattern++;
        text++;
      }
      else
      {
        pattern = retryPattern;
        text = retryText;
        retryText++;
      }
    }

    // Wildcards left at the end of the pattern can match the empty remainder.
    while (*pattern == 37)
    {
      pattern++;
    }

    return *pattern == 0 ? 1 : 0;
  }

  internal static int CurrentYear()
  {
    return DateTime.Now.Year;
  }

  internal static int CurrentMonth()
  {
    return DateTime.Now.Month;
  }

  internal static int CurrentDay()
  {
    return DateTime.Now.Day;
  }

  internal static int CurrentHour()
  {
    return DateTime.Now.Hour;
  }

  internal static int CurrentMinute()
  {
    return DateTime.Now.Minute;
  }

  internal static int CurrentSecond()
  {
    return DateTime.Now.Second;
  }

  internal static string GetUserName()
  {
    return Environment.UserName;
  }

  internal static void Main()
  {
    BeginLog();
    RunStartup();
    StartScheduler();
    RunService();
    EndLog();
  }

  internal static void RunStartup()
  {
    eval_ca.h();
  }

  internal static void RunService()
  {
    eval_fn.c();
  }

  internal static void BeginLog()
  {
    eval_c6.b();
  }

  internal static void EndLog()
  {
    eval_c6.a();
  }

  internal static void StartScheduler()
  {
    eval_c6.b("Scheduler starting...");
    eval_dr.b();
    eval_c6.b("Scheduler started.");
  }
}
