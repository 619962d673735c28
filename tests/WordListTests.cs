/*
 * Checks that the current user's bad and good lists and both thresholds are downloaded, and
 * downloaded again after a user change. It also checks that an answer lacking a field sets none of
 * them.
 */
using System;
using System.Collections.Generic;
using Xunit;

public class WordListTests
{
  [Fact]
  public void DownloadsTheCurrentUsersListsAndThresholds()
  {
    InfoStandIn.Serve("breast|porn|שלום", "breast cancer", "BaseThresholdRejectPage=7\nBaseThresholdNoPictures=2");
    // The Bad value is split on | into its three words, the Hebrew one included.
    Assert.Equal(new[] { "breast", "porn", "שלום" }, DirtyWords.BadWordsUTF16());
    Assert.Equal(new[] { "breast cancer" }, DirtyWords.GoodWordsUTF16());
    Assert.Equal(7, DirtyWords.s_nBaseThresholdRejectPage);
    Assert.Equal(2, DirtyWords.s_nBaseThresholdNoPictures);
    Assert.Equal(Environment.UserName, ((Dictionary<string, string>)InfoStandIn.Field("m_info"))["User"]);

    InfoStandIn.Serve("nude", "breast cancer");
    Assert.Equal(new[] { "nude" }, DirtyWords.BadWordsUTF16());
    // The second answer carries Serve's default thresholds, so the reject threshold drops from 7
    // to 6.
    Assert.Equal(6, DirtyWords.s_nBaseThresholdRejectPage);
  }

  [Fact]
  public void AnAnswerLackingAFieldLeavesTheListsUnset()
  {
    InfoStandIn.Serve("breast", "breast cancer", "BaseThresholdRejectPage=7");
    // Without BaseThresholdNoPictures the download fails and both lists stay null.
    Assert.Null(DirtyWords.BadWordsUTF16());
    Assert.False(DirtyWords.GetInfoFromServer());
    Assert.Null(InfoStandIn.Field("s_goodWordsUTF16"));
  }
}
