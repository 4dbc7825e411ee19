// Placeholder entry point of the host program until the host itself lands.
namespace DalamudHost;

public static class Program
{
    public static int Main() => 0;
}
