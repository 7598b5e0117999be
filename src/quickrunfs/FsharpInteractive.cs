/*
 * Runs F# script files in a hosted F# interactive session and reports failures on the console. Fsi
 * owns the session, whose output goes into two buffers. EvalScript runs a script and, on failure,
 * prints the exception message and then each diagnostic as formatted by FormatError. FormatError
 * wraps long messages through orikaeshi and LineWrapAppender.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.FSharp.Compiler;
using static Microsoft.FSharp.Compiler.Interactive.Shell;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Quotations;
using Microsoft.FSharp.Collections;

namespace quickrunfs
{
    public static class FsharpInteractive
    {
        internal static 
        /* string -> int -> string */
        string orikaeshi(string str, int returnPoint){
            var sb = new StringBuilder("");
            var len = new FSharpRef<int>(0);
            var appender = new LineWrapAppender(returnPoint, sb, len);
            SeqModule.Iterate<char>(appender, str);
            return sb.ToString();
        }

        internal static 
        /* FSharpErrorInfo -> string */
        string FormatError(FSharpErrorInfo w){
            string severity;
            if (w.Severity.IsWarning)
            {
                severity = "warning";
            }
            else
            {
                severity = "error";
            }
            var line = w.StartLineAlternate;
            var column = w.StartColumn;
            var position = "(" + line.ToString(CultureInfo.InvariantCulture) + "-" + column.ToString(CultureInfo.InvariantCulture) + ")";
            var header = position + " " + w.Subcategory + " " + severity + " " + "error:";
            return header + String.Format("FS{0:0000}", w.ErrorNumber) + "\n" + orikaeshi(w.Message, 65) + "\n";
        }

        /// <summary>
        /// One F# function value per wrap call: SeqModule.Iterate applies it to each character, and
        /// len is a ref cell, so the count carries over between calls.
        /// </summary>
        [Serializable]
        internal class LineWrapAppender
            : FSharpFunc<char, Unit>
        {
            public int returnPoint;
            public StringBuilder sb;
            public FSharpRef<int> len;
            [DebuggerNonUserCode]
            /* int -> StringBuilder -> int ref -> char -> unit */
            internal LineWrapAppender(int returnPoint, StringBuilder sb, FSharpRef<int> len){
                this.returnPoint = returnPoint;
                this.sb = sb;
                this.len = len;
            }

            /* char -> unit */
            public override Unit Invoke(char c){
                // The count is raised before the check, so the character at position returnPoint
                // is the first one that can end a line.
                len.contents = len.contents + 1;
                if (len.contents >= returnPoint)
                {
                    if (c == ' ')
                    {
                        len.contents = 0;
                        sb.AppendLine(c.ToString());
                        return null;
                    }
                    else
                    {
                        sb.Append(c.ToString());
                        return null;
                    }
                }
                else
                {
                    sb.Append(c.ToString());
                    return null;
                }
            }
        }

        [Serializable]
        public class Fsi
        {
            /* StringBuilder */
            internal StringBuilder sbOut;
            /* StringBuilder */
            internal StringBuilder sbErr;
            /* FsiEvaluationSession */
            internal FsiEvaluationSession fsiSession;

            /* unit -> Fsi */
            public Fsi(){
                sbOut = new StringBuilder();
                sbErr = new StringBuilder();
                // The session reads from an empty reader and writes into sbOut and sbErr instead
                // of the console. argv starts with a program name.
                var argv = new string[] { "fsi.exe", "--noninteractive" };
                fsiSession = FsiEvaluationSession.Create(FsiEvaluationSession.GetDefaultConfiguration(), argv, new StringReader(""), new StringWriter(sbOut), new StringWriter(sbErr), null);
            }

            /// <summary>
            /// Success prints nothing, even when there are warnings. An exception thrown by the
            /// session call prints only its message.
            /// </summary>
            public 
            /* string -> unit */
            void EvalScript(string fp){
                try
                {
                    var evaluation = fsiSession.EvalScriptNonThrowing(fp);
                    var errors = evaluation.Item2;
                    var outcome = evaluation.Item1;
                    // The buffers are cleared after every evaluation, so text the script printed
                    // is dropped rather than shown.
                    sbOut.Clear();
                    sbErr.Clear();
                    if (outcome is FSharpChoice<Unit, Exception>.Choice2Of2 failed)
                    {
                        var failure = failed.Item;
                        System.Console.Out.WriteLine(failure.Message + "\n");
                        var messages = ArrayModule.Map(FSharpFunc<FSharpErrorInfo, string>.FromConverter(FormatError), errors);
                        // Sort compares whole strings, so "(10-" comes before "(2-". Distinct then
                        // drops identical diagnostics and keeps the sorted order.
                        var distinctMessages = ArrayModule.Distinct(ArrayModule.Sort(messages));
                        foreach (var line in distinctMessages)
                        {
                            System.Console.Out.WriteLine(line);
                        }
                    }
                }
                catch (Exception e)
                {
                    System.Console.Out.WriteLine(e.Message);
                }
            }
        }
    }
}
