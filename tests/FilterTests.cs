/*
 * Checks DirtyWords' text filter, URL cleaner and picture wiper against word lists served through
 * InfoStandIn.
 */
using System;
using Xunit;

public class FilterTests
{
  [Fact]
  public void TextFilterMasksListedWordsWithTheirContextButNotExemptPhrases()
  {
    InfoStandIn.Serve("breast|porn", "breast cancer");
    DirtyWordResponse filtered = DirtyWords.TextFilter("<p>one two three porn four five six seven eight nine</p><p>Porn!</p>");
    // Here "porn" and the seven words around it (three before, four after) become one "-----" and
    // "nine" stays. "Porn!" matches regardless of case, which makes the count 2.
    Assert.Equal("<p>----- nine</p><p>-----!</p>", filtered.Text);
    Assert.Equal(2, filtered.Count);

    // The good list exempts "breast cancer", so the listed "breast" inside it is neither masked
    // nor counted.
    filtered = DirtyWords.TextFilter("<p>breast cancer research</p>");
    Assert.Equal("<p>breast cancer research</p>", filtered.Text);
    Assert.Equal(0, filtered.Count);

    // Serve resets the user, so the next call fetches these lists; an empty good list still lets
    // filtering work.
    InfoStandIn.Serve("porn", "");
    Assert.Equal("<p>-----</p>", DirtyWords.TextFilter("<p>porn</p>").Text);
  }

  [Fact]
  public void CleanUrlReplacesListedWordsWithHebrewPrefixesEndingsAndFinalLetters()
  {
    InfoStandIn.Serve("porn|שלום", "breast cancer");
    // A listed word in a query value becomes the fixed token x:cydeto, and the rest of the URL is
    // kept.
    Assert.Equal("http://127.0.0.1/search?q=x:cydeto&page=2", DirtyWords.CleanUrl("http://127.0.0.1/search?q=porn&page=2"));
    // ושלומות is שלום with the prefix ו, the ending ות, and ם written as the non-final מ; it
    // matches after percent-decoding.
    Assert.Equal("http://127.0.0.1/?q=x:cydeto", DirtyWords.CleanUrl("http://127.0.0.1/?q=" + Uri.EscapeDataString("ושלומות")));
    // An empty string means nothing was replaced, and that includes an exempt phrase with + for
    // its space.
    Assert.Equal("", DirtyWords.CleanUrl("http://127.0.0.1/search?q=flowers"));
    Assert.Equal("", DirtyWords.CleanUrl("http://127.0.0.1/search?q=breast+cancer"));
  }

  [Fact]
  public void WipeOutPicturesRemovesImagesAndPicturePaths()
  {
    string html = "<p>x</p><img src=\"a.gif\"><iframe src=\"f\"></iframe>"
                + "<div style=\"background:url(pics/b.png)\"></div><a href='c.JPG'>c</a>"
                + "<script>i.src='data:image/png;base64,AAAA'</script>";
    // The img tag and the iframe's opening tag are removed, and picture extensions become .not
    // whatever their case. A data:image URL is emptied, while the closing iframe tag and other
    // text remain.
    Assert.Equal("<p>x</p></iframe><div style=\"background:url(pics/b.not)\"></div><a href='c.not'>c</a>"
               + "<script>i.src=''</script>", DirtyWords.CleanHtmlWipeOutPictures(html));
  }
}
