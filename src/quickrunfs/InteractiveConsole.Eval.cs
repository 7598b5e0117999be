using System;
using System.IO;

namespace quickrunfs
{
    public static partial class InteractiveConsole
    {
        /// <summary>
        /// Runs one script with the console's output caught, and returns what the script printed
        /// or the failure report that EvalScript wrote, for main to post to the printer.
        /// </summary>
        internal static 
        /* Fsi -> string -> string */
        string evalScript(FsharpInteractive.Fsi fsi, string fp){
            var original = System.Console.Out;
            var caught = new StringWriter();
            System.Console.SetOut(caught);
            try
            {
                fsi.EvalScript(fp);
            }
            finally
            {
                System.Console.SetOut(original);
            }
            return caught.ToString();
        }
    }
}
