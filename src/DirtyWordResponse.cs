/// <summary>
/// What DirtyWords.TextFilter gives back: the filtered text and the number of listed words found
/// (-1 when filtering failed).
/// </summary>
class DirtyWordResponse {
  public string Text;
  public int Count;

  public DirtyWordResponse(string text, int count)
  {
    this.Text = text;
    this.Count = count;
  }
}
