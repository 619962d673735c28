/*
 * Exercises Module1's native-facing helpers on raw byte pointers and on a real libstdc++
 * std::string. They cover copying text into the string, case-insensitive search with an optional
 * end pointer, % wildcard matching and ASCII case helpers. The assembly attribute runs all test
 * classes one after another, because they share DirtyWords' static state, Program.log and fixed
 * ports.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class NativeTests
{
  // A native caller's std::string, made and read with libstdc++'s own members.
  [DllImport("libstdc++.so.6", EntryPoint = "_ZNSt7__cxx1112basic_stringIcSt11char_traitsIcESaIcEEC1Ev")]
  private static extern void NewString(eval_dk* target);

  [DllImport("libstdc++.so.6", EntryPoint = "_ZNKSt7__cxx1112basic_stringIcSt11char_traitsIcESaIcEE5c_strEv")]
  private static extern IntPtr CStr(eval_dk* target);

  [DllImport("libstdc++.so.6", EntryPoint = "_ZNSt7__cxx1112basic_stringIcSt11char_traitsIcESaIcEED1Ev")]
  private static extern void DeleteString(eval_dk* target);

  /// <summary>
  /// Z gives NUL-terminated ASCII bytes, the C strings that the Module1 helpers scan.
  /// </summary>
  private static byte[] Z(string text)
  {
    return Encoding.ASCII.GetBytes(text + "\0");
  }

  [Fact]
  public void CopyToNativeStringAssignsTheText()
  {
    eval_dk native;
    NewString(&native);
    // The text is longer than libstdc++'s 15-character in-place buffer, so this also covers
    // assignment beyond the short-string case.
    Module1.CopyToNativeString("a longer text than fits in place", &native);
    Assert.Equal("a longer text than fits in place", Marshal.PtrToStringAnsi(CStr(&native)));
    // The destructor frees any storage the string took for the longer text.
    DeleteString(&native);
  }

  [Fact]
  public void FindIgnoreCaseFindsOnlyWithinTheText()
  {
    fixed (byte* text = Z("wor Hello WORLD"), pattern = Z("world"), miss = Z("word"), cut = Z("ab\0world"))
    {
      // The match starts at offset 10, on "WORLD"; the leading "wor" is only a partial prefix.
      Assert.Equal(10, Module1.FindIgnoreCase(text, pattern) - text);
      Assert.True(Module1.FindIgnoreCase(text, miss) == null);
      // An end pointer at 15, the end of the text, still lets the five letters fit; at 14 the
      // match would run past the end, so none is found.
      Assert.Equal(10, Module1.FindIgnoreCase(text, pattern, text + 15) - text);
      Assert.True(Module1.FindIgnoreCase(text, pattern, text + 14) == null);
      // cut has a NUL at offset 2, and the search stops there even though "world" ends before the
      // end pointer at 8.
      Assert.True(Module1.FindIgnoreCase(cut, pattern, cut + 8) == null);
    }
  }

  [Fact]
  public void MatchWildcardTakesAnyRunForPercent()
  {
    fixed (byte* prefix = Z("ab%"), several = Z("a%cd"), trailing = Z("ab%%"))
    {
      fixed (byte* abc = Z("abc"), xbc = Z("xbc"), abcbcd = Z("abcbcd"), abcbce = Z("abcbce"), ab = Z("ab"))
      {
        // % takes any run, including an empty one. "a%cd" matches "abcbcd" with % taking "bcb" but
        // fails on "abcbce" at its last letter, and "ab%%" matches "ab" with both runs empty.
        Assert.Equal(1, Module1.MatchWildcard(prefix, abc));
        Assert.Equal(0, Module1.MatchWildcard(prefix, xbc));
        Assert.Equal(1, Module1.MatchWildcard(several, abcbcd));
        Assert.Equal(0, Module1.MatchWildcard(several, abcbce));
        Assert.Equal(1, Module1.MatchWildcard(trailing, ab));
      }
    }
  }

  [Fact]
  public void BytesCompareAndLowerIgnoringCase()
  {
    Assert.True(Module1.CharsEqualIgnoreCase((byte)'Q', (byte)'q'));
    Assert.False(Module1.CharsEqualIgnoreCase((byte)'Q', (byte)'p'));
    // Only letters change: '[' follows 'Z' in ASCII and is left as it is.
    Assert.Equal((byte)'c', Module1.ToLowerAscii((byte)'C'));
    Assert.Equal((byte)'[', Module1.ToLowerAscii((byte)'['));
  }
}
