/*
 * Tests a launcher in two ways. Some tests run the built launcher under mono with a controlled
 * environment of a temporary HOME, stub Java installs and a fake program files folder, then check
 * its exit code and the stdout of the stub client. Other tests call ZealSplitLauncher.Resolve
 * directly against a local HTTP listener or a file URI folder, to check downloading, checksum
 * verification, caching and fallback. Hash and JarName give the file names the tests expect, and
 * xUnit builds a new instance, and so a fresh home, for each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class LauncherTests {
  /// <summary>
  /// Four levels up from the test output folder; it holds stub Java installs such as java8, whose
  /// printed lines the tests match.
  /// </summary>
  static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
  readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
  /// <summary>
  /// Two different payloads, so a test can tell which jar Resolve chose from both its name and its
  /// content.
  /// </summary>
  static readonly byte[] Embedded = Encoding.ASCII.GetBytes("embedded"), Client = Encoding.ASCII.GetBytes("client");

  static string Hash(byte[] data) {
    using (SHA256 sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
  }
  /// <summary>
  /// The name is the first 16 of the 64 hex digits of the SHA-256, upper-cased, so it is always 30
  /// characters long.
  /// </summary>
  static string JarName(byte[] data) { return "ZealSplit-" + Hash(data).Substring(0, 16).ToUpperInvariant() + ".jar"; }

  // Runs the built launcher with mono as a user would; a dialog is found by its title and closed
  // with Escape, which answers No.
  int Run(string javaHome, string programFiles, bool dialog, out string output, string dataHome = null) {
    ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(ZealSplitLauncher).Assembly.Location + "\"") {
      UseShellExecute = false, RedirectStandardOutput = true
    };
    // Keeps the host's own Java, data folder and program files from reaching the launcher, so only
    // the values set below count.
    foreach (string name in new[] { "XDG_DATA_HOME", "JAVA_HOME", "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)" })
      info.EnvironmentVariables.Remove(name);
    info.EnvironmentVariables["HOME"] = home;
    // Both control variables are set so that the first test can see that the client is started
    // without them.
    info.EnvironmentVariables["ZEALSPLIT_CONTROL"] = "1";
    info.EnvironmentVariables["ZEALSPLIT_CONTROL_TOKEN"] = "token";
    if (javaHome != null) info.EnvironmentVariables["JAVA_HOME"] = javaHome;
    if (programFiles != null) info.EnvironmentVariables["ProgramFiles"] = programFiles;
    if (dataHome != null) info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
    using (Process launcher = Process.Start(info)) {
      // Reading starts before any waiting, so a full output pipe cannot block the launcher from
      // exiting.
      Task<string> read = launcher.StandardOutput.ReadToEndAsync();
      if (dialog) {
        // The search waits up to 60 seconds for a visible window titled ZealSplit; if none
        // appears, no window id is passed and the nonzero exit fails the test.
        Process close = Process.Start("sh", "-c \"xdotool key --window $(timeout 60 xdotool search --sync --onlyvisible --name ZealSplit | head -1) Escape\"");
        close.WaitForExit();
        Assert.Equal(0, close.ExitCode);
      }
      // After the kill, ExitCode is that of the killed process, so a hang fails the exit code
      // assertion.
      if (!launcher.WaitForExit(60000)) launcher.Kill();
      output = read.Result;
      return launcher.ExitCode;
    }
  }

  [Fact]
  public void StartsTheClientWithoutTheControlVariables() {
    string output;
    Assert.Equal(0, Run(Path.Combine(Stubs, "java8"), null, false, out output));
    Assert.Contains("client started with [-Xmx768m", output);
    Assert.Contains("ZEALSPLIT_CONTROL not set", output);
    Assert.Contains("ZEALSPLIT_CONTROL_TOKEN not set", output);
  }

  [Fact]
  public void FindsAJdkJreUnderProgramFilesAndPassesOverAJavaHomeWithoutJavaFx() {
    // This JAVA_HOME has only an empty javaw.exe, so the launcher must pass over it and find the
    // jre copied under ProgramFiles/Java/jdk1.8.0_1.
    string noJavaFx = Directory.CreateDirectory(Path.Combine(home, "nofx", "bin")).Parent.FullName;
    File.WriteAllText(Path.Combine(noJavaFx, "bin", "javaw.exe"), "");
    Directory.CreateDirectory(Path.Combine(home, "pf", "Java", "jdk1.8.0_1"));
    Process.Start("cp", "-r \"" + Path.Combine(Stubs, "java8") + "\" \"" + Path.Combine(home, "pf", "Java", "jdk1.8.0_1", "jre") + "\"").WaitForExit();
    string output;
    Assert.Equal(0, Run(noJavaFx, Path.Combine(home, "pf"), false, out output));
    Assert.Contains("client started", output);
  }

  [Fact]
  public void OffersTheDownloadPageWhenNoJavaIsFound() {
    string output;
    Assert.Equal(1, Run(null, Path.Combine(home, "pf"), true, out output));
    Assert.DoesNotContain("client started", output);
  }

  [Fact]
  public void ReportsAStartupFailure() {
    // A plain file given as XDG_DATA_HOME, so that no data folder can be created beneath it.
    string blocked = Path.Combine(home, "file");
    File.WriteAllText(blocked, "");
    string output;
    Assert.Equal(1, Run(Path.Combine(Stubs, "java8"), null, true, out output, blocked));
    Assert.DoesNotContain("client started", output);
  }

  [Fact]
  public void DownloadsAndVerifiesTheJarWithItsChecksumInTheQuery() {
    int port;
    TcpListener free = new TcpListener(IPAddress.Loopback, 0);
    // Binding to port 0 makes the system choose a free port, which is then released for
    // HttpListener.
    free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
    HttpListener listener = new HttpListener();
    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    listener.Start();
    string query = null;
    Task server = Task.Run(() => {
      // Serves exactly two requests, choosing the checksum text or the jar by the request path.
      for (int i = 0; i < 2; i++) {
        HttpListenerContext context = listener.GetContext();
        byte[] body = context.Request.Url.AbsolutePath.EndsWith(".sha256")
          ? Encoding.ASCII.GetBytes(Hash(Client).ToUpperInvariant() + "  ZealSplit-Client.jar\n") : Client;
        if (body == Client) query = context.Request.Url.Query;
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
      }
    });
    string dir = Path.Combine(home, "app");
    string jar = ZealSplitLauncher.Resolve(dir, "http://127.0.0.1:" + port + "/", Embedded);
    server.Wait(10000);
    listener.Stop();
    Assert.Equal("?v=" + Hash(Client), query);
    Assert.Equal(Path.Combine(dir, JarName(Client)), jar);
    Assert.Equal(Client, File.ReadAllBytes(jar));
    // current.txt records the full path of the verified jar.
    Assert.Equal(jar, File.ReadAllText(Path.Combine(dir, "current.txt")));
  }

  /// <summary>
  /// The trailing slash makes the relative file names resolve inside the folder; a null jar removes
  /// the file so that downloading fails.
  /// </summary>
  string Site(string checksum, byte[] jar) {
    string site = Directory.CreateDirectory(Path.Combine(home, "site")).FullName;
    File.WriteAllText(Path.Combine(site, "ZealSplit-Client.sha256"), checksum);
    if (jar != null) File.WriteAllBytes(Path.Combine(site, "ZealSplit-Client.jar"), jar);
    else File.Delete(Path.Combine(site, "ZealSplit-Client.jar"));
    return new Uri(site + "/").AbsoluteUri;
  }

  [Fact]
  public void ReusesAMatchingCachedJarAndFetchesADamagedOneAgain() {
    string dir = Directory.CreateDirectory(Path.Combine(home, "app")).FullName, cached = Path.Combine(dir, JarName(Client));
    File.WriteAllBytes(cached, Client);
    // The cached file already matches the checksum, so nothing needs to be fetched even though the
    // site has no jar.
    Assert.Equal(cached, ZealSplitLauncher.Resolve(dir, Site(Hash(Client), null), Embedded));
    File.WriteAllBytes(cached, Encoding.ASCII.GetBytes("damaged"));
    Assert.Equal(cached, ZealSplitLauncher.Resolve(dir, Site(Hash(Client), Client), Embedded));
    Assert.Equal(Client, File.ReadAllBytes(cached));
  }

  [Fact]
  public void FallsBackToCurrentTxtThenToTheEmbeddedBytes() {
    string dir = Path.Combine(home, "app"), embedded = Path.Combine(dir, JarName(Embedded));
    // "abc" matches nothing and there is no current.txt yet, so the embedded bytes are written out
    // under their own name.
    Assert.Equal(embedded, ZealSplitLauncher.Resolve(dir, Site("abc", Client), Embedded));
    Assert.Equal(Embedded, File.ReadAllBytes(embedded));
    // The served bytes do not match the checksum, so verification fails and the embedded jar is
    // used again.
    Assert.Equal(embedded, ZealSplitLauncher.Resolve(dir, Site(Hash(Client), Embedded), Embedded));
    string good = ZealSplitLauncher.Resolve(dir, Site(Hash(Client), Client), Embedded);
    Assert.Equal(Path.Combine(dir, JarName(Client)), good);
    // With no valid download, current.txt from the previous call leads to the good jar.
    Assert.Equal(good, ZealSplitLauncher.Resolve(dir, Site("abc", null), Embedded));
    File.Delete(good);
    // Once the file named in current.txt is gone, only the embedded bytes are left.
    Assert.Equal(embedded, ZealSplitLauncher.Resolve(dir, Site("abc", null), Embedded));
  }
}
