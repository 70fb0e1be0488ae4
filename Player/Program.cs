// The host's part of the Unity player: the scene would hold AppBootstrap, so this puts it on a new
// GameObject and runs the stand-in engine's frame loop until Application.Quit, exiting with its code.
// "-executeMethod Type.Method" runs that static method instead, as Unity's batch mode does.
using System;
using System.Linq;
using SF2AI.App;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        int i = Array.IndexOf(args, "-executeMethod");
        if (i >= 0 && i + 1 < args.Length)
        {
            string name = args[i + 1];
            int dot = name.LastIndexOf('.');
            var type = AppDomain.CurrentDomain.GetAssemblies().Append(typeof(SF2AI.UI.StateTool).Assembly)
                .Select(a => a.GetType(name.Substring(0, Math.Max(0, dot)))).FirstOrDefault(t => t != null);
            var method = type?.GetMethod(name.Substring(dot + 1), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (method == null) { Debug.LogError("executeMethod: " + name + " not found"); return 1; }
            try { method.Invoke(null, null); return 0; }
            catch (System.Reflection.TargetInvocationException e) { Debug.LogError(e.InnerException); return 1; }
        }
        new GameObject("AppBootstrap").AddComponent<AppBootstrap>();
        return PlayerLoop.Run();
    }
}
