using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

// Starts the info server stand-in in this process, reached as DirtyWords' proxy, and gives
// DirtyWords a fresh state serving the lists that a test writes.
static class InfoStandIn
{
  static InfoStandIn()
  {
    StartAndWait(() => InfoServer.Main(new[] { Path.GetFullPath("info-test.txt") }), 8081);
    WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:8081", true);
  }

  // Writes the lists that the stand-in serves, and puts DirtyWords where a change of user leaves it.
  public static void Serve(string bad, string good, string thresholds = "BaseThresholdRejectPage=6\nBaseThresholdNoPictures=3")
  {
    File.WriteAllText("info-test.txt", "Bad=(" + bad + ")\nGood=(" + good + ")\n" + thresholds + "\n");
    typeof(DirtyWords).GetField("m_user", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
  }

  public static object Field(string name)
  {
    return typeof(DirtyWords).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
  }

  public static void StartAndWait(ThreadStart start, int port)
  {
    new Thread(start) { IsBackground = true }.Start();
    for (int i = 0; i < 100; i++)
    {
      try
      {
        new TcpClient("127.0.0.1", port).Close();
        return;
      }
      catch (SocketException)
      {
        Thread.Sleep(100);
      }
    }
  }
}
