using System.Threading;

/// <summary>
/// The scheduler: fetches the current user's word lists at once and then every minute, so they are
/// there before the first page needs them and fetched again while the server could not be reached.
/// </summary>
internal static class eval_dr
{
  private static Timer s_timer = null;

  internal static void b()
  {
    s_timer = new Timer(state => DirtyWords.BadWordsUTF16(), null, 0, 60000);
  }
}
