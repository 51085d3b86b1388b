// Stand-in for the client, a separate Java program that is not here: it says that it started,
// with which JVM arguments, and whether the launcher's control variables reached it.
import java.lang.management.ManagementFactory;

public class Client {
  public static void main(String[] args) {
    System.out.println("client started with " + ManagementFactory.getRuntimeMXBean().getInputArguments());
    for (String name : new String[] { "ZEALSPLIT_CONTROL", "ZEALSPLIT_CONTROL_TOKEN" })
      System.out.println(name + (System.getenv(name) == null ? " not set" : " set"));
  }
}
