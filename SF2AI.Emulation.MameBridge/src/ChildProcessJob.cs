using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SF2AI.Emulation.MameBridge
{
    /// <summary>
    /// Ties child processes to this program's life, so no MAME or tool keeps running without an
    /// owner. Registered children are killed when the program exits or dies of an unhandled
    /// exception; children that read their standard input from us (MAME with bridge.lua) also end
    /// when a crash closes that pipe.
    /// </summary>
    public static class ChildProcessJob
    {
        static readonly List<Process> Children = new List<Process>();

        static ChildProcessJob()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) => KillAll();
            AppDomain.CurrentDomain.UnhandledException += (_, _) => KillAll();
        }

        public static void Add(Process p)
        {
            lock (Children)
            {
                Children.RemoveAll(Ended);
                Children.Add(p);
            }
        }

        static bool Ended(Process p)
        {
            try { return p.HasExited; }
            catch (InvalidOperationException) { return true; }   // disposed by its owner
        }

        static void KillAll()
        {
            lock (Children)
            {
                foreach (var p in Children)
                    try { if (!Ended(p)) p.Kill(true); }
                    catch (Exception) { }
                Children.Clear();
            }
        }
    }
}
