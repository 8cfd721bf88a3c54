/// <summary>
/// Runs the console on the arguments, returns its exit code, then disposes the console.
/// </summary>
internal class Program
{
    static int Main(string[] args)
    {
        using var console = new CalrivioWinConsole();
        return console.RunMain(args);
    }
}
