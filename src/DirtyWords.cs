/*
 * Filters text, HTML and URL-encoded addresses against two word lists, one to censor and one to
 * protect. The lists are downloaded per user, decrypted and cached in static fields. InitModule
 * creates the mutex that serialises the download and the cache reset; until it runs, both proceed
 * unlocked. Each list accessor first calls FixUser, which clears the cached lists and thresholds
 * when the user name changes, and fetches through GetInfoFromServer only while the plain list is
 * null; the URL-encoded lists are derived lazily from the plain ones. TextFilter and CleanUrl
 * handle protected words first, splicing a separator between their letters so the censor pass
 * cannot match through them, then mask censored words and strip the separators.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Threading;
partial class DirtyWords {
  public static bool s_bFullStop = false;
  /// <summary>
  /// Page rejection threshold. It starts at 10, is replaced by the downloaded value when that value
  /// is all digits, and is reset to 10 whenever the user changes.
  /// </summary>
  public static int s_nBaseThresholdRejectPage = 10;
  /// <summary>
  /// Picture threshold, handled the same way as the page threshold but with a default of 4.
  /// </summary>
  public static int s_nBaseThresholdNoPictures = 4;
  /// <summary>
  /// Cached plain word arrays filled by GetInfoFromServer. Null means not yet fetched or cleared by
  /// InvalidateUserInformation, and it makes the accessors fetch again.
  /// </summary>
  private static string[] s_badWordsUTF16 = null;
  private static string[] s_goodWordsUTF16 = null;
  /// <summary>
  /// Lazily built URL-encoded regex forms of the plain lists. They are set back to null whenever
  /// the plain lists are replaced, so they are rebuilt from the new words.
  /// </summary>
  private static string[] s_badWordsListUTF16UrlEncoded = null;
  private static string[] s_goodWordsListUTF16UrlEncoded = null;
  /// <summary>
  /// Stays null until InitModule runs; every locking site checks for null and then proceeds without
  /// a lock.
  /// </summary>
  static private System.Threading.Mutex m_mutex = null;
  private static int s_timeout = 0;
  /// <summary>
  /// True after one successful download; GetInfoFromServer will not fetch again until
  /// InvalidateUserInformation clears it.
  /// </summary>
  private static bool s_retrieved = false;
  /// <summary>
  /// Last user name seen by FixUser; because it starts empty, the first non-empty name counts as a
  /// change.
  /// </summary>
  private static string m_user = "";
  /// <summary>
  /// Key/value pairs from the last decrypted response; a user change does not clear them.
  /// </summary>
  private static Dictionary<string, string> m_info = null;
  
  /// <summary>
  /// Must run before the other members for the download and the cache reset to be serialised. A
  /// failure is only logged and leaves the mutex null.
  /// </summary>
  public static void InitModule()
  {
    string spot = "DirtyWords::Init ";
    Exception caughtEx = null;
    int debStage = 0;
    
    try {
      m_mutex = new System.Threading.Mutex();
    } catch(Exception e) {
      Util.Log(spot + " debstage:" + debStage + " Error: " + e.Message);      
    }    
  }
  
  /// <summary>
  /// Downloads, decrypts and parses the word lists and thresholds for m_user. Returns true only
  /// when it fetched and stored new data, and false when data was already retrieved or any step
  /// threw.
  /// </summary>
  public static bool GetInfoFromServer() 
  {
    string spot = "DirtyWords::GetInfoFromServer ";
    Exception caughtEx = null;
    int debStage = 0;
    bool mutexLocked = false;
    
    try {
      if (m_mutex != null) {    
        // The lock is held across the whole download, so a concurrent caller waits, then sees
        // s_retrieved and returns without fetching again.
        mutexLocked = m_mutex.WaitOne();
        if (s_retrieved) {
          if (mutexLocked) m_mutex.ReleaseMutex();
          return false;
        }      
      }


      // The current user name is appended to the query string, so the request carries that user.
      WebRequest request = WebRequest.Create("http://www.cydeto.example/GetInfo.aspx?InfoType=3&IArg1=4&IArg2=" + m_user);
      WebResponse response = request.GetResponse(); 
      StreamReader reader = new StreamReader(response.GetResponseStream());
      string encryptedResponse = reader.ReadToEnd();
      reader.Close();
      response.Close();          
      // The body must be Base64 text; anything else throws FormatException and ends in the catch.
      byte[] encryptedBytes = Convert.FromBase64String(encryptedResponse);                 

      Rijndael crypt = Rijndael.Create();                  
      byte[] secretBaseBytes = Encoding.Unicode.GetBytes("DECRYPTION_PASSPHRASE_PLACEHOLDER");
      MD5CryptoServiceProvider hasher = new MD5CryptoServiceProvider();
      // The AES key is the 16-byte MD5 digest of the UTF-16 bytes of the passphrase; Resize leaves
      // its length at 16.
      byte[] passwordBytes = hasher.ComputeHash(secretBaseBytes);
      Array.Resize(ref passwordBytes, 16); 
      crypt.Key = passwordBytes;                                     
      // The same 16 bytes also serve as the IV.
      crypt.IV = passwordBytes;                                     
      
      MemoryStream memStream = new MemoryStream();    
      // Decrypts by writing into memStream; FlushFinalBlock processes the last block and removes
      // the padding, and it may throw when the padding does not check out.
      CryptoStream cryptStream = new CryptoStream(memStream, crypt.CreateDecryptor(), CryptoStreamMode.Write);      
      cryptStream.Write(encryptedBytes, 0, encryptedBytes.Length);
      cryptStream.FlushFinalBlock();    
      
      // The plain text is UTF-16 fields separated by '#', alternating key and value, e.g.
      // "User#x#Bad#(a|b)" gives User→x and Bad→(a|b).
      string[] lstResponse = Encoding.Unicode.GetString(memStream.ToArray()).Split("#".ToCharArray());
      m_info = new Dictionary<string, string>();
      // Steps by two. With an odd field count the last value index is past the end, so the catch
      // returns false and the word arrays stay unchanged.
      for (int i=0; i<lstResponse.Length; i+=2) {
        m_info[lstResponse[i]] = lstResponse[i+1];
      }
      
      // All five keys are required; a missing key throws, and the catch returns false before any
      // list is replaced.
      foreach (String infoKey in (new String[] {"User", "Bad", "Good", "BaseThresholdRejectPage", "BaseThresholdNoPictures"})) {
        if (!m_info.ContainsKey(infoKey)) {
          throw new Exception("Recieved incompatible information from server: " + infoKey);
        }
      }
      
      // A list arrives as "(w1|w2|...)". The leading "(" and a trailing ")" with whitespace are
      // stripped, then the rest is split on "|" with empty entries dropped, e.g. "(ab|cd)\n" gives
      // ["ab","cd"]. Dropping empties guarantees every word has a first character for TextFilter.
      string tmpString = m_info["Bad"];
      tmpString = Regex.Replace(tmpString, "^\\(", "");
      tmpString = Regex.Replace(tmpString, "\\)[\\s\\n]*$", "");
      char[] charWordDelimiter = "|".ToCharArray();
      s_badWordsUTF16 = tmpString.Split(charWordDelimiter, StringSplitOptions.RemoveEmptyEntries);
      // Clearing the encoded cache forces BadWordsListUTF16UrlEncoded to rebuild from the new
      // words.
      s_badWordsListUTF16UrlEncoded = null;
      
      tmpString = m_info["Good"];
      tmpString = Regex.Replace(tmpString, "^\\(", "");
      tmpString = Regex.Replace(tmpString, "\\)[\\s\\n]*$", "");
      charWordDelimiter = "|".ToCharArray();
      s_goodWordsUTF16 = tmpString.Split(charWordDelimiter, StringSplitOptions.RemoveEmptyEntries);
      s_goodWordsListUTF16UrlEncoded = null;
    
      // Non-numeric thresholds are ignored and the current value is kept; after a user change that
      // value is the default.
      if (Regex.Match(m_info["BaseThresholdRejectPage"], "^\\d+$").Success) {
        s_nBaseThresholdRejectPage = Convert.ToInt32(m_info["BaseThresholdRejectPage"]);
      }
      if (Regex.Match(m_info["BaseThresholdNoPictures"], "^\\d+$").Success) {
        s_nBaseThresholdNoPictures = Convert.ToInt32(m_info["BaseThresholdNoPictures"]);
      }            
      Util.Log("Page Quota: " + s_nBaseThresholdRejectPage + " Pictures Quota: " + s_nBaseThresholdNoPictures);
      
      // Set only after every step has succeeded, so a failed download is retried on the next call.
      s_retrieved = true;
      if (mutexLocked) m_mutex.ReleaseMutex();

      Util.Log("Downloaded a new dictionary of bad words.");
                
      return true;
    } catch(Exception e) {      
      Util.Log(spot + " debstage:" + debStage + " Error: " + e.Message);
      if (mutexLocked) m_mutex.ReleaseMutex();      
      return false;
    }    
  }
  
  /// <summary>
  /// Returns the cached censor list, fetching it on first use or after a user change. Returns null
  /// if the fetch failed.
  /// </summary>
  public static string[] BadWordsUTF16()
  {
    string spot = "DirtyWords::BadWordsUTF16 ";
    Exception caughtEx = null;
    int debStage = 0;
    
    try {      
      // Runs before the cache check, so a user change clears the cache and this call then fetches
      // for the new user.
      DirtyWords.FixUser();
      
      if (s_badWordsUTF16 != null) {
        return s_badWordsUTF16;
      }
        
      // The return value is ignored because the field is read afterwards; the field is still null
      // if the download failed.
      GetInfoFromServer();
      return s_badWordsUTF16;
    } catch(Exception e) {      
      Util.Log(spot + " debstage:" + debStage + " Error: " + e.Message);      
      return null;
    }    
  }

  /// <summary>
  /// Builds regex fragments that match each censor word inside URL-encoded text. The result is
  /// cached and returned without a user check until a download or an invalidation sets it to null;
  /// a null plain list throws, and the method returns null.
  /// </summary>
  public static string[] BadWordsListUTF16UrlEncoded()
  {
    string spot = "DirtyWords::BadWordsListUTF16UrlEncoded ";
    Exception caughtEx = null;
    int debStage = 0;
    List<string> lstBadWordsListUrlEncoded = null;
    string[] lstResponse = null;
    string badWord;
    
    try {
      if (s_badWordsListUTF16UrlEncoded != null) {
        return s_badWordsListUTF16UrlEncoded;
      }
      
      lstBadWordsListUrlEncoded = new List<string>(new string[0]);      
      lstResponse = BadWordsUTF16();
      for (int i=0; i < lstResponse.Length; ++i) {
        badWord = lstResponse[i];        
        
        // Upper-casing makes the escapes uniform for the replacements below. UrlEncode turns
        // spaces into "+", which CleanUrl later widens.
        badWord = HttpUtility.UrlEncode(badWord).ToUpper();
        // Each listed escape becomes an alternation that accepts it or its partner, so a word
        // written with either member of the pair matches. Both members map to the same
        // alternation, and the new text contains neither search string again, e.g. "%D7(%9E|%9D)"
        // does not contain "%D7%9D".
        badWord = badWord.Replace("%D7%9E", "%D7(%9E|%9D)");
        badWord = badWord.Replace("%D7%9D", "%D7(%9E|%9D)");
        badWord = badWord.Replace("%D7%A0", "%D7(%A0|%9F)");
        badWord = badWord.Replace("%D7%9F", "%D7(%A0|%9F)");
        badWord = badWord.Replace("%D7%A6", "%D7(%A6|%A5)");
        badWord = badWord.Replace("%D7%A5", "%D7(%A6|%A5)");
        badWord = badWord.Replace("%D7%A4", "%D7(%A4|%A3)");
        badWord = badWord.Replace("%D7%A3", "%D7(%A4|%A3)");
        badWord = badWord.Replace("%D7%9B", "%D7(%9B|%9A)");
        badWord = badWord.Replace("%D7%9A", "%D7(%9B|%9A)");
        
        lstBadWordsListUrlEncoded.Add(badWord);
      }
      s_badWordsListUTF16UrlEncoded = lstBadWordsListUrlEncoded.ToArray();
      Util.Log("Made a new dictionary of encoded bad words.");    

      return s_badWordsListUTF16UrlEncoded;
    } catch(Exception e) {      
      Util.Log(spot + " debstage:" + debStage + " Error: " + e.Message);      
      return null;
    }        
  }
  
  
  
  /// <summary>
  /// Same as BadWordsUTF16, but for the protected list.
  /// </summary>
  public static string[] GoodWordsUTF16()
  {
    string spot = "DirtyWords::GoodWordsUTF16 ";
    Exception caughtEx = null;
    int debStage = 0;
    
    try {            
      DirtyWords.FixUser();
      
      if (s_goodWordsUTF16 != null) {
        return s_goodWordsUTF16;
      }
      
      GetInfoFromServer();
      return s_goodWordsUTF16;
    } catch(Exception e) {      
      Util.Log(spot + " debstage:" + debStage + " Error: " + e.Message);      
      return null;
    }    
  }
  
  /// <summary>
  /// Mirror of BadWordsListUTF16UrlEncoded for the protected list, with the same pair alternations.
  /// </summary>
  public static string[] GoodWordsListUTF16UrlEncoded()
  {
    string spot = "DirtyWords::GoodWordsListUTF16UrlEncoded ";
    Exception caughtEx = null;
    int debStage = 0;
    List<string> lstGoodWordsListUrlEncoded = null;
    string[] lstResponse = null;
    string badWord;
    
    try {
      if (s_goodWordsListUTF16UrlEncoded != null) {
        return s_goodWordsListUTF16UrlEncoded;
      }
      
      lstGoodWordsListUrlEncoded = new List<string>(new string[0]);      
      lstResponse = GoodWordsUTF16();
      for (int i=0; i < lstResponse.Length; ++i) {
        badWord = lstResponse[i];                
        badWord = HttpUtility.UrlEncode(badWord).ToUpper();        
        badWord = badWord.Replace("%D7%9E", "%D7(%9E|%9D)");
        badWord = badWord.Replace("%D7%9D", "%D7(%9E|%9D)");
        badWord = badWord.Replace("%D7%A0", "%D7(%A0|%9F)");
        badWord = badWord.Replace("%D7%9F", "%D7(%A0|%9F)");
        badWord = badWord.Replace("%D7%A6", "%D7(%A6|%A5)");
        badWord = badWord.Replace("%D7%A5", "%D7(%A6|%A5)");
        badWord = badWord.Replace("%D7%A4", "%D7(%A4|%A3)");
        badWord = badWord.Replace("%D7%A3", "%D7(%A4|%A3)");
        badWord = badWord.Replace("%D7%9B", "%D7(%9B|%9A)");
        badWord = badWord.Replace("%D7%9A", "%D7(%9B|%9A)");
        lstGoodWordsListUrlEncoded.Add(badWord);
      }
      s_goodWordsListUTF16UrlEncoded = lstGoodWordsListUrlEncoded.ToArray();
      Util.Log("Made a new dictionary of encoded bad2 words.");    

      return s_goodWordsListUTF16UrlEncoded;
    } catch(Exception e) {      
      Util.Log(spot + " debstage:" + debStage + " Error: " + e.Message);      
      return null;
    }        
  }
  
  /// <summary>
  /// Masks censor words in a URL-encoded string. Returns "" when nothing was masked, the masked
  /// string otherwise, and null if any step threw, including a null word list.
  /// </summary>
  public static string CleanUrl(string urlEncoded) 
  {
    string spot = "DirtyWords::CleanUrl ";
    Exception caughtEx = null;
    int debStage = 0;
    string retVal;
    
    try {
      // Optional prefix alternation, URL-encoded so it matches encoded text. The encoded "|" and
      // "?" are turned back into regex operators, and UrlEncode leaves the parentheses as they
      // are.
      string cleanRe = HttpUtility.UrlEncode("(מ|ש|ה|ו|כ|ל|ב|שה|מה|וה|ול)?").Replace("%7c", "|").Replace("%3f", "?");
      // Optional suffix alternation, built the same way and placed after the word and after each
      // inner word.
      string cleanRe2 = HttpUtility.UrlEncode("(s|es|y|ual|iest|ing|יות|י|יים|ית|ים|ות)?").Replace("%7c", "|").Replace("%3f", "?");


      string cleanedEncodedURL = urlEncoded;
      bool foundBadWord = false;
      foreach (string badWord in GoodWordsListUTF16UrlEncoded()) {
        // A "+" (an encoded space) inside a word becomes the suffix, then a separator of "+", "_"
        // or "%20", then an optional encoded letter, so multi-word entries match with any of these
        // joins.
        string thisBadRe = cleanRe + 
                    badWord.Replace("+", cleanRe2 + @"(\+|_|%20)" + "(%d7%94)?") 
                    + cleanRe2;

        // The word must be bounded by the string edge, by a non-word character other than "%", or
        // by an escape whose first hex digit is 0-8, such as %20. The word itself is captured as
        // "net".
        string SdirtyWordMatch = @"(^|[^\w%]|%[0-8][0-9a-f])" + 
                                "(?<net>" + 
                                   thisBadRe + 
                                ")" +
                            @"([^\w%]|%[0-8][0-9a-f]|$)";
        Regex RdirtyWordMatch = new Regex(SdirtyWordMatch, RegexOptions.IgnoreCase);
        MatchCollection matches = RdirtyWordMatch.Matches(cleanedEncodedURL);        
        string tempURL = cleanedEncodedURL;
        foreach (Match m in matches) {
          string wencoded = m.Value;
          string wnet = m.Groups["net"].Value;
          // Each protected word is rewritten with the separator between all of its characters, so
          // no censor pattern below can match through it.
          string cleannet = wnet.Replace(wnet, this_clean_html_from_single_bad_word_re(wnet));
          string wclean = wencoded.Replace(wnet, cleannet);
          // Replacing the match text rewrites every occurrence of that text in the string, not
          // only the matched position.
          tempURL = tempURL.Replace(wencoded, wclean);
        }
        if (cleanedEncodedURL != tempURL) {
          cleanedEncodedURL = tempURL;
        }     
      }
      List<string> lstBadWordsFound = new List<string>(new string[0]);      
      // Runs on the output of the protected pass.
      foreach (string badWord in BadWordsListUTF16UrlEncoded()) {
        string thisBadRe = cleanRe + 
                    badWord.Replace("+", cleanRe2 + @"(\+|_|%20)" + "(%d7%94)?") 
                    + cleanRe2;

        string SdirtyWordMatch = @"(^|[^\w%]|%[0-8][0-9a-f])" + 
                                "(?<net>" + 
                                   thisBadRe + 
                                ")" +
                            @"([^\w%]|%[0-8][0-9a-f]|$)";
        Regex RdirtyWordMatch = new Regex(SdirtyWordMatch, RegexOptions.IgnoreCase);
        MatchCollection matches = RdirtyWordMatch.Matches(cleanedEncodedURL);        
        string tempURL = cleanedEncodedURL;
        foreach (Match m in matches) {
          string wencoded = m.Value;
          string wnet = m.Groups["net"].Value;

          // Only the captured word is swapped for a fixed marker; the bounding characters of the
          // match are kept.
          string wclean = wencoded.Replace(wnet, "x:cydeto");
          tempURL = tempURL.Replace(wencoded, wclean);
        }
        // Any change means this word matched, so it is recorded for the log.
        if (cleanedEncodedURL != tempURL) {
          foundBadWord = true;
          lstBadWordsFound.Add(badWord);
          cleanedEncodedURL = tempURL;
        }
      }

      if (foundBadWord) {
        // Strips the separators added by the protected pass, restoring those words.
        cleanedEncodedURL = cleanedEncodedURL.Replace("[lלl]", "");        
        string foundBadWordsStr = "";
        foreach(string foundBW in lstBadWordsFound) {
          foundBadWordsStr += " " + foundBW;
        }
        Util.Log(HttpUtility.UrlDecode("Cleaned URL          " + urlEncoded + " found:" + foundBadWordsStr));
        Util.Log(HttpUtility.UrlDecode("The clean version is " + cleanedEncodedURL));      
        return cleanedEncodedURL;
      } else {
        return "";
      }
    } catch(Exception e) {      
      Util.Log(spot + " debstage:" + debStage + " Error: " + e.Message);      
      return null;
    }        
  }
  
  /// <summary>
  /// Disables images in HTML; returns "" if a regex throws.
  /// </summary>
  public static string CleanHtmlWipeOutPictures(string html)
  {
    string spot = "DirtyWords::CleanHtmlWipeOutPictures ";
    Exception caughtEx = null;
    int debStage = 0;
    
    try {
      string cHTML = html;
      
      // Zero out images
      cHTML = Regex.Replace(cHTML, "\\<img[^\\<\\>]*\\>", "", RegexOptions.IgnoreCase);      
      cHTML = Regex.Replace(cHTML, "\\<iframe[^\\<\\>]*\\>", "", RegexOptions.IgnoreCase);      
      // Inline data-image assignments to .src become empty strings.
      cHTML = Regex.Replace(cHTML, "\\.src='data:image[^']*'", ".src=''", RegexOptions.IgnoreCase);      
      string legalFilePathRe = @"[^\<\>""'&@#\(\)=\|\?\s]";
      // Image paths in parentheses or quotes lose their extension, e.g. "(a/b.jpg)" becomes
      // "(a/b.not)", and the same happens inside double or single quotes. The path class excludes
      // quotes, brackets, whitespace and "?", so a path followed by a query string is left
      // unchanged.
      cHTML = Regex.Replace(cHTML, @"\((?<path>" + legalFilePathRe + @"+?\.)(gif|jpg|png|bmp|jpeg)\)", @"(${path}not)", RegexOptions.IgnoreCase);
      cHTML = Regex.Replace(cHTML, @"""(?<path>" + legalFilePathRe + @"+?\.)(gif|jpg|png|bmp|jpeg)""", @"""${path}not""", RegexOptions.IgnoreCase);
      cHTML = Regex.Replace(cHTML, @"'(?<path>" + legalFilePathRe + @"+?\.)(gif|jpg|png|bmp|jpeg)'", @"'${path}not'", RegexOptions.IgnoreCase);
      return cHTML;
      
    } catch(Exception e) {      
      Util.Log(spot + " debstage:" + debStage + " Error: " + e.Message);      
      return "";
    }        
  }
  
  /// <summary>
  /// Passes "unknown" as the URL shown in the log.
  /// </summary>
  public static DirtyWordResponse TextFilter(string text) {
    return TextFilter(text, "unknown");
  }
  
  /// <summary>
  /// Counts and masks censor words in text or HTML. Returns the masked text with the match count,
  /// or the original text with -1 if anything throws, including when a word list could not be
  /// fetched.
  /// </summary>
  public static DirtyWordResponse TextFilter(string text, string url) 
  {
    string spot = "DirtyWords::TextFilter ";
    Exception caughtEx = null;
    int debStage = 0;
    
    try {
      debStage = 20;
      Dictionary<char, List<string>> dctFirstCharUpper;
      dctFirstCharUpper = new Dictionary<char,List<string>>();
      // Indexes words by their upper-cased first character, so each text position only tries the
      // words that can start there.
      string[] l1 = BadWordsUTF16();
      foreach(string badWord in l1) {
        if (!dctFirstCharUpper.ContainsKey(Char.ToUpper(badWord[0]))) {
          dctFirstCharUpper[Char.ToUpper(badWord[0])] = new List<string>();
        }
        dctFirstCharUpper[Char.ToUpper(badWord[0])].Add(badWord);
      }
      Dictionary<char, List<string>> dctFirstCharUpper2;
      dctFirstCharUpper2 = new Dictionary<char,List<string>>();
      string[] l2 = GoodWordsUTF16();
      foreach(string badWord in l2) {
        if (!dctFirstCharUpper2.ContainsKey(Char.ToUpper(badWord[0]))) {
          dctFirstCharUpper2[Char.ToUpper(badWord[0])] = new List<string>();
        }
        dctFirstCharUpper2[Char.ToUpper(badWord[0])].Add(badWord);
      }      
      debStage = 30;
      Dictionary<string, bool> dctFoundBads;
      // Per-word found flags, all false at first; the scan below sets them, so only words present
      // in the text get the costlier regex pass.
      dctFoundBads = new Dictionary<string, bool>();
      foreach(string badWord in BadWordsUTF16()) {
        dctFoundBads[badWord] = false;
      }
      Dictionary<string, bool> dctFoundBads2;
      dctFoundBads2 = new Dictionary<string, bool>();
      foreach(string badWord in GoodWordsUTF16()) {
        dctFoundBads2[badWord] = false;
      }
      
      //
      // Go over the content. If characters in a specific word fit, mark the relevant word(s) as found
      //
      string UPPERtext = text.ToUpper();
      for (int i=0; i<UPPERtext.Length; ++i) {
        // Adds an empty bucket for characters that start no word, so the lookup below never
        // throws.
        if (!dctFirstCharUpper.ContainsKey(UPPERtext[i])) {
          dctFirstCharUpper[UPPERtext[i]] = new List<string>();
        }
        foreach(string badWord in dctFirstCharUpper[UPPERtext[i]]) {
          // Only the part before the first space is compared, e.g. "AB CD" checks "AB"; the full
          // phrase is tested later by regex.
          string tmpTM = badWord.ToUpper();
          if (0 < tmpTM.IndexOf(' ')) {
            tmpTM = tmpTM.Substring(0, tmpTM.IndexOf(' '));
          }
          bool foundAll = true;
          // Stops at the first mismatch or at the end of the text, so a word that runs past the
          // end is not counted as found.
          for(int j=0; j<tmpTM.Length && foundAll; ++j) {
            if (!(i+j < UPPERtext.Length && tmpTM[j] == UPPERtext[i+j])) {
              foundAll = false;
            }
          }
          if (foundAll) {
            dctFoundBads[badWord] = true;
            // Marks only the first matching word in the bucket at this position.
            break;
          }
        }
        if (!dctFirstCharUpper2.ContainsKey(UPPERtext[i])) {
          dctFirstCharUpper2[UPPERtext[i]] = new List<string>();
        }
        foreach(string badWord in dctFirstCharUpper2[UPPERtext[i]]) {
          string tmpTM = badWord.ToUpper();
          if (0 < tmpTM.IndexOf(' ')) {
            tmpTM = tmpTM.Substring(0, tmpTM.IndexOf(' '));
          }
          bool foundAll = true;
          for(int j=0; j<tmpTM.Length && foundAll; ++j) {
            if (!(i+j < UPPERtext.Length && tmpTM[j] == UPPERtext[i+j])) {
              foundAll = false;
            }
          }
          if (foundAll) {
            dctFoundBads2[badWord] = true;
            break;
          }
        }
      }
      string foundBadWords = "";
      foreach(string badWord in dctFoundBads.Keys) {
        if (dctFoundBads[badWord]) {          
          foundBadWords += " " + badWord;
        }
      }
             
      int reAny = 0;
      List<string> lstFoundCleaned = new List<string>(new string[0]);
      debStage = 60;
      // Optional prefixes and suffixes allowed around each word. A space inside a word becomes the
      // suffix, then a space, "_" or "-", then an optional letter.
      string hebrewPrefixPossibilities = "(מ|ש|ה|ו|כ|ל|ב|שה|מה|וה|ול)?";
      string hebrewPostfixPossibilities = "(s|es|y|ual|iest|ing|יות|י|יים|ית|ים|ות)?";
      string cleanText = text;
      foreach (string badWord in GoodWordsUTF16()) {
      
        if (!dctFoundBads2[badWord]) {
          continue;
        }
      
        // For example, for "ab cd" the pattern is \b, prefix, "ab", suffix, separator, optional
        // letter, "cd", suffix, \b.
        string SwordMatch = @"\b" + 
                    hebrewPrefixPossibilities + 
                    badWord.Replace(" ", hebrewPostfixPossibilities + @"[\s_\-][ה]?") + 
                    hebrewPostfixPossibilities + 
                    @"\b";
        Regex RwordMatch = new Regex(SwordMatch, RegexOptions.IgnoreCase);
        // Matches are found in the original text, and each matched text is replaced in cleanText
        // by its separator-spliced form, so the censor pass cannot match through it.
        MatchCollection matches = RwordMatch.Matches(text);        
        foreach (Match m in matches) {
          cleanText = Regex.Replace(cleanText, @"\b" + m.Value + @"\b", this_clean_html_from_single_bad_word_re(m.Value));
        }
      }
      foreach (string badWord in BadWordsUTF16()) {
      
        if (!dctFoundBads[badWord]) {
          continue;
        }
      
        string SwordMatch = @"\b" + 
                    hebrewPrefixPossibilities + 
                    badWord.Replace(" ", hebrewPostfixPossibilities + @"[\s_\-][ה]?") + 
                    hebrewPostfixPossibilities + 
                    @"\b";
        Regex RwordMatch = new Regex(SwordMatch, RegexOptions.IgnoreCase);
        // Matching runs against cleanText, so protected words, now split by separators, are
        // skipped.
        MatchCollection matches = RwordMatch.Matches(cleanText);        
      
        if (matches.Count > 0) {
          // Running total over all words; this is the count that is returned.
          reAny += matches.Count;
        
          int cntMatched = matches.Count;
          lstFoundCleaned.Add(badWord + "(" + cntMatched.ToString() + ")");
          // Every match becomes the marker "-xסx-", which the steps below expand.
          cleanText = Regex.Replace(cleanText, SwordMatch, "-xסx-", RegexOptions.IgnoreCase);
        }
      }
      debStage = 70;

      // Remove from HTTP URL's to prevent HTTP 400       
      string anyCharAndLegalURL = @"([^\<\>""'&@#\(\)=\|\?\s]|_)";
      // Inside title or value attributes, the marker becomes "-----" and the attribute and its
      // quotes stay intact.
      cleanText = Regex.Replace(cleanText, @"(?<before>(title|value)=[""'][^""']*)\-xסx\-(?<after>[^""']*[""'])", @"${before}-----${after}");
      // Inside href, src or alt, the marker is replaced only when the surrounding value consists
      // of URL-legal characters up to the closing quote.
      cleanText = Regex.Replace(cleanText, @"(?<before>(href|src|alt)=[""']" + anyCharAndLegalURL + @"*)\-xסx\-(?<after>" + anyCharAndLegalURL + @"*[""'])", @"${before}-----${after}");

      // Any remaining marker, together with up to five words on each side joined by spaces,
      // hyphens, commas or dots, becomes "-----", e.g. "a b -xסx- c" becomes "-----".
      cleanText = Regex.Replace(cleanText,
                              @"((\w+[\s\-,\.]+){0,5}\-xסx\-([\s\-,\.]+\w+){0,5})",
                              @"-----");

      // Removes the separators left by the protected pass.
      cleanText = cleanText.Replace("[lלl]", "");
      debStage = 80;
      String lstStr = "";
      if (reAny > 0) {
        foreach(String badWord in lstFoundCleaned) {
          lstStr += " " + badWord;
        }
      }
      // Pages with matches are logged normally, other pages only at debug level.
      if (reAny > 0) {
        Util.Log("Counted " + (reAny).ToString("D3") + " in URL   " + HttpUtility.UrlDecode(url) + " found:" + lstStr);
      } else {
        Util.LogDebug("Counted " + (reAny).ToString("D3") + " in URL   " + HttpUtility.UrlDecode(url) + " found:" + lstStr);
      }
      AppendLog(cleanText, "html after text filter");
      debStage = 90;
      return new DirtyWordResponse(cleanText, reAny);
    } catch(Exception e) {      
      Util.Log(spot + " debstage:" + debStage + " Error: " + e.Message);      
      return new DirtyWordResponse(text, -1);
    }       
  }

  /// <summary>
  /// Compares Module1.GetUserName with the stored name. On a change it stores the new name and
  /// clears the cached lists and thresholds, so the next accessor downloads for the new user.
  /// </summary>
  private static void FixUser() {
    string user = Module1.GetUserName();
    if (user != m_user) {
      m_user = user;
      InvalidateUserInformation();
      Util.Log("User is now " + m_user);
    }
  }
  
  /// <summary>
  /// Under the mutex when it exists, clears the cached lists, allows a new download and resets the
  /// thresholds to their defaults.
  /// </summary>
  private static void InvalidateUserInformation()
  {
    string spot = "DirtyWords::InvalidateUserInformation ";
    Exception caughtEx = null;
    int debStage = 0;
    
    try {
      if (m_mutex != null)
        m_mutex.WaitOne();
      
      s_retrieved = false;
      
      s_badWordsUTF16 = null;
      s_goodWordsUTF16 = null;
      s_badWordsListUTF16UrlEncoded = null;
      s_goodWordsListUTF16UrlEncoded = null;
      
      s_nBaseThresholdRejectPage = 10;
      s_nBaseThresholdNoPictures = 4;
    } catch(Exception e) {      
      Util.Log(spot + " debstage:" + debStage + " Error: " + e.Message);      
    } finally {
      if (m_mutex != null)
        m_mutex.ReleaseMutex();      
    }
  }
  
  private static void AppendLog(string text, string caption)
  {
    Util.LogDebug(caption + ": " + text);
  }
  
  /// <summary>
  /// Interleaves the separator "[lלl]" with the characters of val, e.g. "ab" becomes
  /// "[lלl]a[lלl]b[lלl]". Callers strip the separators again once the censor pass is done.
  /// </summary>
  private static string this_clean_html_from_single_bad_word_re(string val)
  {
    string item;
    string retVal;
    
    item = "[lלl]";
    retVal = "[lלl]";

    for (int i=0; i<val.Length; ++i) {
      item = item + val[i] + retVal;
    }
      
    return item;
  }  
}
