namespace Quaririx.Client;

/// <summary>
/// Stand-in for the Quaririx game client, which is not here: it says that it started and in which
/// folder, and exits.
/// </summary>
internal static class Program
{
    private static void Main()
    {
        Console.WriteLine("Quaririx.Client started in " + Environment.CurrentDirectory);
    }
}
