/*
 * Runs the proxy service end to end. PageServer serves fixed pages on port 8098 and the service
 * listens on 8080. Each request goes through the service as the HttpClient's proxy, and the tests
 * check bodies, status codes and the URL that the page server received.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

// The sites that the service fetches from: a few pages on this machine.
static class PageServer
{
  /// <summary>
  /// The pages are sized for thresholds 6 and 3: /clean has no listed word, /some has three and
  /// /many has six.
  /// </summary>
  public static readonly Dictionary<string, string> s_pages = new Dictionary<string, string>
  {
    { "/clean", "<p>a clean page</p><img src=\"a.png\">" },
    { "/some", "<p>porn</p><p>porn</p><p>porn</p><img src=\"a.png\">" },
    { "/many", "<p>porn</p><p>porn</p><p>porn</p><p>porn</p><p>porn</p><p>porn</p>" },
    { "/search", "<p>results</p>" },
  };
  /// <summary>
  /// Keeps the last path requested, so a test can see the URL after CleanUrl rewrote it.
  /// </summary>
  public static string s_lastRequest = null;

  public static void Serve()
  {
    HttpListener listener = new HttpListener();
    listener.Prefixes.Add("http://127.0.0.1:8098/");
    listener.Start();
    while (true)
    {
      HttpListenerContext context = listener.GetContext();
      s_lastRequest = context.Request.RawUrl;
      if (s_pages.ContainsKey(context.Request.Url.AbsolutePath))
      {
        byte[] page = Encoding.UTF8.GetBytes(s_pages[context.Request.Url.AbsolutePath]);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.OutputStream.Write(page, 0, page.Length);
      }
      else
      {
        context.Response.StatusCode = 404;
      }
      context.Response.Close();
    }
  }
}

public class ServiceTests
{
  static ServiceTests()
  {
    // The static constructor starts each listener once per run and waits until its port accepts
    // connections, the page server first so the service has something to fetch.
    InfoStandIn.StartAndWait(PageServer.Serve, 8098);
    InfoStandIn.StartAndWait(eval_fn.c, 8080);
  }

  private static HttpResponseMessage Get(string path)
  {
    // Using port 8080 as the proxy makes the service fetch from 8098 on the client's behalf.
    HttpClient client = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("http://127.0.0.1:8080") });
    return client.GetAsync("http://127.0.0.1:8098" + path).Result;
  }

  [Fact]
  public void ServiceFiltersPagesByTheirCount()
  {
    InfoStandIn.Serve("porn", "breast cancer");
    // No listed word, so the page comes back unchanged, picture included.
    Assert.Equal(PageServer.s_pages["/clean"], Get("/clean").Content.ReadAsStringAsync().Result);
    // A count of 3 reaches the no-pictures threshold, so the words are masked and the img tag is
    // removed.
    Assert.Equal("<p>-----</p><p>-----</p><p>-----</p>", Get("/some").Content.ReadAsStringAsync().Result);
    // Six listed words reach the reject threshold, so the answer is 403.
    Assert.Equal(HttpStatusCode.Forbidden, Get("/many").StatusCode);
    // The page server's 404 is passed through and does not turn into 502.
    Assert.Equal(HttpStatusCode.NotFound, Get("/missing").StatusCode);
  }

  [Fact]
  public void ServiceFetchesTheCleanVersionOfAUrl()
  {
    InfoStandIn.Serve("porn", "breast cancer");
    Assert.Equal(HttpStatusCode.OK, Get("/search?q=porn").StatusCode);
    // The page server received the cleaned query, which shows that the service fetched the
    // rewritten URL.
    Assert.Equal("/search?q=x:cydeto", PageServer.s_lastRequest);
  }

  [Fact]
  public void SchedulerDownloadsTheListsAtOnce()
  {
    InfoStandIn.Serve("scheduled", "breast cancer");
    // The first fetch runs on a timer thread, so the loop polls the list for up to five seconds
    // (50 times 100 ms).
    Module1.StartScheduler();
    string[] words = null;
    for (int i = 0; i < 50 && (words == null || words[0] != "scheduled"); i++)
    {
      Thread.Sleep(100);
      words = (string[])InfoStandIn.Field("s_badWordsUTF16");
    }
    Assert.Equal(new[] { "scheduled" }, words);
    // The downloaded info records the OS user name that the request was made for.
    Assert.Equal(Environment.UserName, ((Dictionary<string, string>)InfoStandIn.Field("m_info"))["User"]);
  }
}
