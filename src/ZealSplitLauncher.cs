/*
 * Finds a Java runtime, picks a client jar and starts the client with it. FindJava looks in
 * JAVA_HOME and then in Java 8 folders under the program-files directories for a javaw.exe next to
 * jfxrt.jar. If none is found, the user is offered the Java download page and the exit code is 1.
 * Otherwise Unpack reads the embedded client.jar and passes it to Resolve, which checks a
 * published SHA-256 and reuses or downloads the matching jar. When any step in Resolve throws, it
 * falls back to the path saved in current.txt, then to the embedded bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal static class ZealSplitLauncher {
  const string Site = "https://zealsplit.example/downloads/";
  [STAThread] static int Main(string[] args) {
    try {
      string java = FindJava();
      if (java == null) {
        if (MessageBox.Show("ZealSplit needs Java 8. Open the download page?", "ZealSplit",
            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
          Process.Start("https://www.java.com/download");
        return 1;
      }
      string jar = Unpack();
      ProcessStartInfo info = new ProcessStartInfo(java,
        "-Xmx768m -XX:+UseG1GC -XX:MaxGCPauseMillis=10 -Dsun.java2d.d3d=false -jar \"" + jar + "\"") {
          UseShellExecute = false
        };
      // These removals take effect only because UseShellExecute is false, so the client does not
      // inherit these two variables from the launcher.
      info.EnvironmentVariables.Remove("ZEALSPLIT_CONTROL");
      info.EnvironmentVariables.Remove("ZEALSPLIT_CONTROL_TOKEN");
      // Main does not wait for the client, so the exit code is 0 as soon as the process starts.
      Process.Start(info);
      return 0;
    } catch (Exception e) {
      MessageBox.Show("ZealSplit could not start: " + e.Message, "ZealSplit", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }
  static string Unpack() {
    MemoryStream embedded = new MemoryStream();
    using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("client.jar")) src.CopyTo(embedded);
    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZealSplit", "app");
    return Resolve(dir, Site, embedded.ToArray());
  }
  internal static string Resolve(string dir, string site, byte[] embedded) {
    Directory.CreateDirectory(dir);
    string cache = Path.Combine(dir, "current.txt");
    try {
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
      // Keeps only the first space-separated token of the checksum file, lowercased to match Hash
      // output.
      string wanted = Encoding.ASCII.GetString(Download(site + "ZealSplit-Client.sha256", 5000)).Trim().Split(' ')[0].ToLowerInvariant();
      // A SHA-256 written in hex is exactly 64 characters.
      if (wanted.Length != 64) throw new InvalidDataException("bad version file");
      string latest = JarPath(dir, wanted);
      // An existing jar is hashed again, so a damaged copy is downloaded afresh.
      if (!File.Exists(latest) || Hash(File.ReadAllBytes(latest)) != wanted) {
        // The ?v= query is added only for http sites, which gives each checksum its own URL.
        byte[] data = Download(site + "ZealSplit-Client.jar" + (site.StartsWith("http") ? "?v=" + wanted : ""), 60000);
        if (Hash(data) != wanted) throw new InvalidDataException("download did not match");
        File.WriteAllBytes(latest, data);
      }
      // Saves the last verified path for the offline fallback below.
      File.WriteAllText(cache, latest);
      return latest;
    } catch (Exception) {
      if (File.Exists(cache)) {
        string cached = File.ReadAllText(cache);
        // The cached path is returned without checking its hash.
        if (File.Exists(cached)) return cached;
      }
      string jar = JarPath(dir, Hash(embedded));
      // An existing jar with the same length as the embedded bytes is reused without comparing
      // content.
      if (!File.Exists(jar) || new FileInfo(jar).Length != embedded.Length) File.WriteAllBytes(jar, embedded);
      return jar;
    }
  }
  static string JarPath(string dir, string hash) {
    // A hash starting 0123456789abcdef gives ZealSplit-0123456789ABCDEF.jar.
    return Path.Combine(dir, "ZealSplit-" + hash.Substring(0, 16).ToUpperInvariant() + ".jar");
  }
  static string Hash(byte[] data) {
    // BitConverter writes "AB-CD-...", so the dashes are removed and the result lowercased to give
    // 64 characters.
    using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
  }
  static byte[] Download(string url, int timeout) {
    WebRequest request = WebRequest.Create(url);
    request.Timeout = timeout;
    HttpWebRequest http = request as HttpWebRequest;
    // Timeout covers only getting the response, while ReadWriteTimeout limits each stream read and
    // applies only to HTTP requests.
    if (http != null) http.ReadWriteTimeout = timeout;
    using (WebResponse response = request.GetResponse())
    using (Stream responseStream = response.GetResponseStream()) {
      MemoryStream ms = new MemoryStream();
      responseStream.CopyTo(ms);
      return ms.ToArray();
    }
  }
  static string FindJava() {
    List<string> roots = new List<string>();
    string javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
    if (!string.IsNullOrEmpty(javaHome)) roots.Add(javaHome);
    foreach (string variable in new string[] { "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)" }) {
      string root = Environment.GetEnvironmentVariable(variable);
      if (!string.IsNullOrEmpty(root) && Directory.Exists(Path.Combine(root, "Java")))
        foreach (string pattern in new string[] { "jre1.8*", "jdk1.8*" }) roots.AddRange(Directory.GetDirectories(Path.Combine(root, "Java"), pattern));
    }
    foreach (string root in roots)
      foreach (string candidate in new string[] { root, Path.Combine(root, "jre") }) {
        string java = Path.Combine(candidate, "bin", "javaw.exe");
        // jfxrt.jar marks a runtime with JavaFX, and the first match wins, so JAVA_HOME is checked
        // before the program-files folders.
        if (File.Exists(java) && File.Exists(Path.Combine(candidate, "lib", "ext", "jfxrt.jar"))) return java;
      }
    return null;
  }
}
