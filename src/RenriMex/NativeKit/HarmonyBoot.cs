/*
 * HarmonyHome makes sure Harmony (0Harmony) loads for an add-on before any patch code runs. It
 * hooks AssemblyResolve once per add-on folder (the marker sits in AppDomain data, so every copy
 * of the kit sees it) to resolve assemblies from the folder beside the add-on's assembly, then
 * loads the Harmony the add-on was built against. This class touches no Harmony type itself, so
 * it runs even when Harmony is missing. Report appends a stamped line to the add-on's log in the
 * temp folder and never throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RenriMex.NativeKit;

public static class HarmonyHome
{
    private const string HarmonyName = "0Harmony";
    private const string MarkerPrefix = "renrimex.native.harmonyhome:";

    /// <summary>
    /// True when Harmony can be loaded; otherwise the reason goes to the log and the answer is
    /// false.
    /// </summary>
    public static bool Ensure(string name, string logFile)
    {
        try
        {
            var dir = Path.GetDirectoryName(typeof(HarmonyHome).Assembly.Location);
            if (!string.IsNullOrEmpty(dir)) HookOnce(dir);
            // The exact Harmony this assembly references, version included; a bare name when the
            // reference cannot be read.
            var wanted = typeof(HarmonyHome).Assembly.GetReferencedAssemblies()
                .FirstOrDefault(a => a.Name == HarmonyName) ?? new AssemblyName(HarmonyName);
            var harmony = Assembly.Load(wanted);
            if (harmony.GetType("HarmonyLib.Harmony") != null) return true;
            Report(name, logFile, $"{harmony.FullName} has no HarmonyLib.Harmony; nothing is patched");
            return false;
        }
        catch (Exception e)
        {
            Report(name, logFile, $"Harmony ({HarmonyName}) could not be loaded ({e.GetType().Name}: {e.Message}); " +
                "put 0Harmony.dll beside the add-on's assembly. Nothing is patched");
            return false;
        }
    }

    public static void Report(string name, string logFile, string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), logFile),
                DateTime.Now.ToString("HH:mm:ss") + "  " + name + ": " + message + Environment.NewLine);
        }
        catch { }
    }

    private static void HookOnce(string dir)
    {
        var domain = AppDomain.CurrentDomain;
        var key = MarkerPrefix + Path.GetFullPath(dir);
        // The lock is process-wide, so two copies of the kit cannot both find the marker unset.
        lock (typeof(AppDomain))
        {
            if (domain.GetData(key) != null) return;
            domain.SetData(key, dir);
            domain.AssemblyResolve += (_, args) => Resolve(dir, args);
        }
    }

    private static Assembly Resolve(string dir, ResolveEventArgs args)
    {
        try
        {
            var wanted = new AssemblyName(args.Name);
            // One already loaded under that name wins over a second copy from disk.
            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == wanted.Name);
            if (loaded != null) return loaded;
            var file = Path.Combine(dir, wanted.Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        }
        catch { return null; }
    }
}
