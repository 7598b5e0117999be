/*
 * Holds one printer agent and one F# interactive session, both created on first use of the class,
 * plus a status code.
 */
namespace Hosting
{
    internal static class Services
    {
        internal static readonly quickrunfs.InteractiveConsole.PrinterAgent Printer;
        internal static readonly quickrunfs.FsharpInteractive.Fsi Interpreter;
        internal static int Status;

        static Services()
        {
            Printer = new quickrunfs.InteractiveConsole.PrinterAgent();
            Interpreter = new quickrunfs.FsharpInteractive.Fsi();
        }
    }
}
