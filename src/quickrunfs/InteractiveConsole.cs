/*
 * Reads script paths from standard input, evaluates each in the shared F# session and hands the
 * result text to a printer agent that writes it to the console. The agent is an F# mailbox
 * processor whose message is either a string to print or a reply channel asking it to stop. Its
 * loop is built from small function objects: LoopStarter begins ReceiveLoop, and ReceiveStep waits
 * for a message. MessageHandler prints the message and schedules the next ReceiveLoop, or on stop
 * it replies and ends.
 */
using System;
using System.Reflection;
using System.IO;
using Microsoft.FSharp.Core;
using static Microsoft.FSharp.Compiler.Interactive.Shell;
using Microsoft.FSharp.Compiler.SourceCodeServices;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;

namespace quickrunfs
{
    public static partial class InteractiveConsole
    {
        /// <summary>
        /// Both properties return the single instances held by Hosting.Services, so every caller
        /// shares one agent and one session.
        /// </summary>
        public static 
        PrinterAgent agent
        {
            get
            {
                return Hosting.Services.Printer;
            }
        }

        public static 
        FsharpInteractive.Fsi fsi
        {
            get
            {
                return Hosting.Services.Interpreter;
            }
        }

        /// <summary>
        /// Delay defers the Receive until the async runs, so each iteration builds a fresh wait.
        /// unitVar0 is not used.
        /// </summary>
        internal static 
        /* unit -> Async<unit> */
        FSharpAsync<Unit> ReceiveLoop(FSharpMailboxProcessor<FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>> inbox, Unit unitVar0){
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new ReceiveStep(inbox));
        }

        /// <summary>
        /// fp holds the current command: the caller supplies the first one and each later one is
        /// one console line. Results are posted to the printer without waiting, so reading the next
        /// line overlaps with printing.
        /// </summary>
        public static 
        /* string -> unit */
        void main(string fp){
            bool running = true;
            while (running)
            {
                // The match is exact and case-sensitive; the end of input counts as quit. It waits
                // for the printer to drain, then leaves the loop.
                if (fp == null || string.Equals(fp, "quit"))
                {
                    agent.Quit();
                    running = false;
                }
                else
                {
                    string result;
                    // init evaluates dummy.fsx from the directory of the entry assembly instead of
                    // a path from the input.
                    if (string.Equals(fp, "init"))
                    {
                        var parent = Directory.GetParent(Assembly.GetEntryAssembly().Location);
                        string directory;
                        if (parent != null)
                        {
                            directory = parent.ToString();
                        }
                        else
                        {
                            // Without a parent directory the combined path is just dummy.fsx,
                            // resolved against the current directory.
                            directory = "";
                        }
                        var scriptPath = Path.Combine(directory, "dummy.fsx");
                        result = evalScript(fsi, scriptPath);
                        agent.inbox.Post(FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>.NewChoice1Of2(result));
                        fp = System.Console.In.ReadLine();
                    }
                    else
                    {
                        // Any other text, including quit in a different case, is passed on as a
                        // script path.
                        result = evalScript(fsi, fp);
                        agent.inbox.Post(FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>.NewChoice1Of2(result));
                        fp = System.Console.In.ReadLine();
                    }
                }
            }
        }

        /// <summary>
        /// Sets the status to 0 and always starts with the init step, so the dummy script runs
        /// before any input is read. The arguments are ignored and 0 is returned.
        /// </summary>
        [EntryPoint]
        public static 
        /* string [] -> int */
        int entry(string[] arg){
            Hosting.Services.Status = 0;
            main("init");
            return 0;
        }

        public static 
        /* string [] -> int */
        int Main(string[] args){
            return entry(args);
        }

        /// <summary>
        /// The mailbox starts its loop in the constructor and handles messages one at a time, in
        /// posting order.
        /// </summary>
        [Serializable]
        public class PrinterAgent
        {
            /* MailboxProcessor<FSharpChoice<string, AsyncReplyChannel<unit>>> */
            internal FSharpMailboxProcessor<FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>> inbox;

            /* unit -> PrinterAgent */
            public PrinterAgent(){
                inbox = FSharpMailboxProcessor<FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>>.Start(new LoopStarter(), null);
            }

            public 
            /* string -> unit */
            void WriteLine(string s){
                // Posting returns at once, and the agent loop prints the text later.
                inbox.Post(FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>.NewChoice1Of2(s));
            }

            public 
            /* unit -> unit */
            void Quit(){
                // Sends the quit message with a fresh reply channel and blocks until
                // MessageHandler answers it. Because the mailbox reads in order, that happens only
                // after every earlier string is printed, and no message is read afterwards.
                inbox.PostAndReply<Unit>(new QuitReplyFactory(), null);
            }
        }

        /// <summary>
        /// Body of one loop iteration: it waits for the next message with no timeout and passes it
        /// to a MessageHandler.
        /// </summary>
        [Serializable]
        internal class ReceiveStep
            : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public FSharpMailboxProcessor<FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>> inbox;
            /* unit -> Async<unit> */
            internal ReceiveStep(FSharpMailboxProcessor<FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>> inbox){
                this.inbox = inbox;
            }

            /* unit -> Async<unit> */
            public override FSharpAsync<Unit> Invoke(Unit unitVar){
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(inbox.Receive(null), new MessageHandler(inbox));
            }
        }

        /// <summary>
        /// Start function given to the mailbox; it begins the first iteration.
        /// </summary>
        [Serializable]
        internal class LoopStarter
            : FSharpFunc<FSharpMailboxProcessor<FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>>, FSharpAsync<Unit>>
        {
            /* MailboxProcessor<FSharpChoice<string, AsyncReplyChannel<unit>>> -> Async<unit> */
            internal LoopStarter(){
            }

            /* MailboxProcessor<FSharpChoice<string, AsyncReplyChannel<unit>>> -> Async<unit> */
            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>> inbox){
                return ReceiveLoop(inbox, null);
            }
        }

        [Serializable]
        internal class MessageHandler
            : FSharpFunc<FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>, FSharpAsync<Unit>>
        {
            public FSharpMailboxProcessor<FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>> inbox;
            /* FSharpChoice<string, AsyncReplyChannel<unit>> -> Async<unit> */
            internal MessageHandler(FSharpMailboxProcessor<FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>> inbox){
                this.inbox = inbox;
            }

            /* FSharpChoice<string, AsyncReplyChannel<unit>> -> Async<unit> */
            public override FSharpAsync<Unit> Invoke(FSharpChoice<string, FSharpAsyncReplyChannel<Unit>> message){
                // A Choice2Of2 carries the quit reply channel, so the handler answers it and
                // returns an empty async, which ends the loop. A string is printed, and the loop
                // continues by recursion through ReceiveLoop.
                if (message is FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>.Choice2Of2 quit)
                {
                    var ch = quit.Item;
                    ch.Reply(null);
                    return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
                else
                {
                    var str = ((FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>.Choice1Of2)message).Item;
                    System.Console.Out.WriteLine(str);
                    return ReceiveLoop(inbox, null);
                }
            }
        }

        /// <summary>
        /// Passed to PostAndReply, which supplies the reply channel; it wraps that channel as the
        /// quit message.
        /// </summary>
        [Serializable]
        internal class QuitReplyFactory
            : FSharpFunc<FSharpAsyncReplyChannel<Unit>, FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>>
        {
            /* AsyncReplyChannel<unit> -> FSharpChoice<string, AsyncReplyChannel<unit>> */
            internal QuitReplyFactory(){
            }

            /* AsyncReplyChannel<unit> -> FSharpChoice<string, AsyncReplyChannel<unit>> */
            public override FSharpChoice<string, FSharpAsyncReplyChannel<Unit>> Invoke(FSharpAsyncReplyChannel<Unit> ch){
                return FSharpChoice<string, FSharpAsyncReplyChannel<Unit>>.NewChoice2Of2(ch);
            }
        }
    }
}
