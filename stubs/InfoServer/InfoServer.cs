// Stand-in for the info server that DirtyWords.GetInfoFromServer asks for a user's word lists and
// thresholds, which can't be had here. It takes requests as a proxy on port 8081 and answers each
// GetInfo.aspx request from the data file named as its argument (one Key=Value line per field),
// encrypted the way GetInfoFromServer decrypts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

public static class InfoServer
{
  public static void Main(string[] args)
  {
    HttpListener listener = new HttpListener();
    listener.Prefixes.Add("http://+:8081/");
    listener.Start();
    Console.WriteLine("Info server stand-in listening on port 8081.");
    while (true)
    {
      HttpListenerContext context = listener.GetContext();
      if (context.Request.Url.AbsolutePath.EndsWith("/GetInfo.aspx"))
      {
        string user = context.Request.QueryString["IArg2"];
        Console.WriteLine("GetInfo for user " + user);
        byte[] answer = Encoding.ASCII.GetBytes(Answer(user, File.ReadAllLines(args[0])));
        context.Response.OutputStream.Write(answer, 0, answer.Length);
      }
      else
      {
        context.Response.StatusCode = 404;
      }
      context.Response.Close();
    }
  }

  private static string Answer(string user, string[] lines)
  {
    List<string> fields = new List<string> { "User", user };
    foreach (string line in lines)
    {
      int equals = line.IndexOf('=');
      if (equals > 0)
      {
        fields.Add(line.Substring(0, equals));
        fields.Add(line.Substring(equals + 1));
      }
    }

    Aes crypt = Aes.Create();
    byte[] passwordBytes = MD5.HashData(Encoding.Unicode.GetBytes("DECRYPTION_PASSPHRASE_PLACEHOLDER"));
    crypt.Key = passwordBytes;
    crypt.IV = passwordBytes;
    byte[] plainBytes = Encoding.Unicode.GetBytes(string.Join("#", fields));
    return Convert.ToBase64String(crypt.CreateEncryptor().TransformFinalBlock(plainBytes, 0, plainBytes.Length));
  }
}
