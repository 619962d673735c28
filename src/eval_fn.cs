/*
 * Proxies HTTP requests. c accepts requests on port 8080 until Ctrl+C stops the listener, and
 * hands each context to d on the thread pool. d fetches the requested URL, or CleanUrl's rewrite
 * of it when there is one, and copies the status and content type back to the client. HTML bodies
 * are decoded and passed through DirtyWords.TextFilter; by the returned count against the two
 * DirtyWords thresholds, the page is then replaced by a block notice, stripped of pictures or sent
 * as filtered. Other bodies pass through byte for byte.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

/// <summary>
/// The service: an HTTP proxy on port 8080 that cleans each requested URL and filters each HTML
/// page through DirtyWords, until Ctrl+C.
/// </summary>
internal static class eval_fn
{
  internal static void c()
  {
    HttpListener listener = new HttpListener();
    // The + host matches any host name on port 8080.
    listener.Prefixes.Add("http://+:8080/");
    listener.Start();
    Console.CancelKeyPress += (sender, e) =>
    {
      // Cancelling the event keeps the process alive, so the loop below can end and close the
      // listener.
      e.Cancel = true;
      listener.Stop();
    };
    eval_c6.b("Service listening on port 8080.");

    while (listener.IsListening)
    {
      HttpListenerContext context;
      try
      {
        context = listener.GetContext();
      }
      catch (Exception)
      {
        // GetContext throws once the Ctrl+C handler has stopped the listener, and that ends the
        // loop.
        break;
      }
      ThreadPool.QueueUserWorkItem(d, context, false);
    }

    listener.Close();
    eval_c6.b("Service stopped.");
  }

  private static void d(HttpListenerContext context)
  {
    // When a client uses this service as its proxy, RawUrl holds the absolute URL, so it can go
    // straight to WebRequest.Create.
    string url = context.Request.RawUrl;
    HttpWebResponse response = null;
    try
    {
      string cleanUrl = DirtyWords.CleanUrl(url);
      // An empty result means no listed word was found, so the requested URL is kept.
      if (!string.IsNullOrEmpty(cleanUrl))
      {
        url = cleanUrl;
      }

      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
      request.Method = context.Request.HttpMethod;
      if (context.Request.HasEntityBody)
      {
        request.ContentType = context.Request.ContentType;
        using (Stream body = request.GetRequestStream())
        {
          context.Request.InputStream.CopyTo(body);
        }
      }

      // An error status such as 404 still carries a response, and it is passed back as is; a
      // WebException without a response falls to the outer catch.
      try
      {
        response = (HttpWebResponse)request.GetResponse();
      }
      catch (WebException e) when (e.Response != null)
      {
        response = (HttpWebResponse)e.Response;
      }

      byte[] content;
      using (MemoryStream memStream = new MemoryStream())
      {
        response.GetResponseStream().CopyTo(memStream);
        content = memStream.ToArray();
      }
      context.Response.StatusCode = (int)response.StatusCode;
      context.Response.ContentType = response.ContentType;

      if (response.ContentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
      {
        // Decoding and re-encoding with the declared charset keeps the bytes in line with the
        // Content-Type that was copied.
        Encoding encoding = Encoding.GetEncoding(response.CharacterSet);
        DirtyWordResponse filtered = DirtyWords.TextFilter(encoding.GetString(content), url);
        // With thresholds 6 and 3, a count of 6 or more gives a 403 notice, 3 to 5 keeps the
        // masked text but drops pictures, and anything lower sends the masked text only.
        if (filtered.Count >= DirtyWords.s_nBaseThresholdRejectPage)
        {
          Util.Log("Rejected page " + url + " with " + filtered.Count + " listed words.");
          context.Response.StatusCode = 403;
          filtered.Text = "<html><body><h1>This page was blocked by the content filter.</h1></body></html>";
        }
        else if (filtered.Count >= DirtyWords.s_nBaseThresholdNoPictures)
        {
          filtered.Text = DirtyWords.CleanHtmlWipeOutPictures(filtered.Text);
        }
        content = encoding.GetBytes(filtered.Text);
      }
      // The length is taken from the final bytes, because filtering may have changed it.
      context.Response.ContentLength64 = content.Length;
      context.Response.OutputStream.Write(content, 0, content.Length);
    }
    catch (Exception e)
    {
      // Any failure, an unreachable site included, is logged and answered with 502.
      Util.Log("Service: " + url + " Error: " + e.Message);
      context.Response.StatusCode = 502;
    }
    finally
    {
      // response is still null when the request failed before any answer arrived.
      if (response != null)
      {
        response.Close();
      }
      // Closing in finally sends a reply on every path, an error included.
      context.Response.Close();
    }
  }
}
