using Xunit;

public class FilterTests
{
  [Fact]
  public void WipeOutPicturesRemovesImagesAndPicturePaths()
  {
    string html = "<p>x</p><img src=\"a.gif\"><iframe src=\"f\"></iframe>"
                + "<div style=\"background:url(pics/b.png)\"></div><a href='c.JPG'>c</a>"
                + "<script>i.src='data:image/png;base64,AAAA'</script>";
    Assert.Equal("<p>x</p></iframe><div style=\"background:url(pics/b.not)\"></div><a href='c.not'>c</a>"
               + "<script>i.src=''</script>", DirtyWords.CleanHtmlWipeOutPictures(html));
  }
}
