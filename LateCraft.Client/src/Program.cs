/*
 * Entry point that builds a Game from the arguments and runs it.
 */
namespace LateCraft.Client;

public static class Program {
    public static void Main(string[] args) => new Game(args).Run();
}
