/*
 * Prints the library's greeting for its arguments and returns 7, which the tests check.
 */
namespace SampleApp;

public static class Program
{
  public static int Main(string[] args)
  {
    System.Console.WriteLine(SampleLib.Greeter.Greet(args));
    return 7;
  }
}
