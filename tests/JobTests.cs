/*
 * Checks the console program two ways. StartTests launch the built program under mono and type
 * paths into its standard input. ConsoleTests call evalScript and PrinterAgent in this process,
 * with Console.Out swapped for a StringWriter. Scripts run through the same shared fsi keep their
 * definitions from one call to the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using quickrunfs;

namespace Tests
{
    static class Scripts
    {
        /// <summary>
        /// Writes the text to a file of the given name in a shared temp folder, replacing any
        /// earlier file of that name, and returns its full path.
        /// </summary>
        internal static string Write(string name, string text)
        {
            var directory = Path.Combine(Path.GetTempPath(), "quickrunfs-tests");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, name);
            File.WriteAllText(path, text);
            return path;
        }
    }

    public class StartTests
    {
        static Process Start()
        {
            // Redirecting the streams needs UseShellExecute off, so the test feeds the program's
            // input and reads its output through these pipes.
            return Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
        }

        [Fact]
        public void RunsTypedPathsPastAWrongOneUntilQuit()
        {
            var script = Scripts.Write("started.fsx", "printfn \"started %d\" (20 + 1)\n");
            using (var program = Start())
            {
                // A path that does not exist comes first, so the run must report it and go on to
                // the real script.
                program.StandardInput.WriteLine(script + ".missing");
                program.StandardInput.WriteLine(script);
                program.StandardInput.WriteLine("quit");
                var output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                var wrongPath = output.IndexOf("interactive error error:FS0078");
                // The error must appear, and before "started 21", which is what 20 + 1 prints.
                Assert.True(wrongPath >= 0 && wrongPath < output.IndexOf("started 21"), output);
                Assert.Equal(0, program.ExitCode);
            }
        }

        [Fact]
        public void EndOfInputEndsTheRunLikeQuit()
        {
            var script = Scripts.Write("last.fsx", "printfn \"last\"\n");
            using (var program = Start())
            {
                program.StandardInput.WriteLine(script);
                program.StandardInput.Close();
                // Output is read asynchronously before the wait, so a full pipe cannot stall the
                // program. The 60-second limit and Kill keep a hung run from outliving the test.
                var output = program.StandardOutput.ReadToEndAsync();
                var exited = program.WaitForExit(60000);
                if (!exited)
                {
                    program.Kill();
                }
                Assert.True(exited, "still running after its input ended");
                Assert.Equal(Environment.NewLine + "last" + Environment.NewLine + Environment.NewLine, output.Result);
                Assert.Equal(0, program.ExitCode);
            }
        }
    }

    // The tests that swap Console.Out stay in this one class, so they never run in parallel.
    public class ConsoleTests
    {
        [Fact]
        public void ALaterScriptSeesAnEarlierOnesDefinitions()
        {
            var first = Scripts.Write("first.fsx", "let x = 21\nprintfn \"hello %d\" (x * 2)\n");
            var second = Scripts.Write("second.fsx", "printfn \"from first: %d\" First.x\n");
            // The second script reaches x through First, the module that F# names after first.fsx,
            // because both scripts go through the same fsi.
            Assert.Equal("hello 42" + Environment.NewLine, InteractiveConsole.evalScript(InteractiveConsole.fsi, first));
            Assert.Equal("from first: 21" + Environment.NewLine, InteractiveConsole.evalScript(InteractiveConsole.fsi, second));
        }

        [Fact]
        public void AFailedScriptReportsItsFailureAndEachDiagnosticInSortedOrder()
        {
            var failed = Scripts.Write("failed.fsx", "let ok = 1\nlet y : int = \"no\"\nlet z : string = 2\n");
            var report = InteractiveConsole.evalScript(InteractiveConsole.fsi, failed);
            Assert.StartsWith("Operation could not be completed due to earlier error", report);
            // Columns count from zero: "let y : int = " is 14 characters, so the bad string sits
            // at (2-14), and "let z : string = " puts the 2 at (3-17).
            var second = report.IndexOf("(2-14) typecheck error error:FS0001\nThis expression was expected to have type\n    int");
            var third = report.IndexOf("(3-17) typecheck error error:FS0001\nThis expression was expected to have type\n    string");
            Assert.True(0 < second && second < third, report);
        }

        [Fact]
        public void QuitReturnsOnceEveryPostedLineIsWrittenInOrder()
        {
            var lines = Enumerable.Range(0, 50).Select(i => "line " + i).ToArray();
            var original = Console.Out;
            var written = new StringWriter();
            Console.SetOut(written);
            try
            {
                // The printer is made while Console.Out is redirected. Quit must not return until
                // all 50 lines are written in posting order.
                var printer = new InteractiveConsole.PrinterAgent();
                foreach (var line in lines)
                {
                    printer.WriteLine(line);
                }
                printer.Quit();
            }
            finally
            {
                Console.SetOut(original);
            }
            Assert.Equal(string.Join(Environment.NewLine, lines) + Environment.NewLine, written.ToString());
        }
    }
}
