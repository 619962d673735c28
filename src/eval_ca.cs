/// <summary>
/// The startup.
/// </summary>
internal static class eval_ca
{
  internal static void h()
  {
    DirtyWords.InitModule();
  }
}
