/*
 * Tells whether the RenriMex native loader has published its host surface in AppDomain data, and
 * says in the log what is missing when it has not.
 */
using System;
using System.Collections.Generic;

namespace RenriMex.NativeKit;

public static class LoaderRequired
{
    /// <summary>
    /// Func&lt;string, Dictionary&lt;string, object&gt;&gt;: mod id → that mod's spec (see DelegateHost).
    /// </summary>
    internal const string LoaderKey = "renrimex.native.loader";

    public static bool Check(string name, Action<string> log)
    {
        var found = AppDomain.CurrentDomain.GetData(LoaderKey);
        if (found is Func<string, Dictionary<string, object>>) return true;
        log?.Invoke($"{name} needs the RenriMex native loader: " + (found == null
            ? $"'{LoaderKey}' not found"
            : $"'{LoaderKey}' is a {found.GetType().FullName}, not the host surface; the surface not found") + "; nothing is patched");
        return false;
    }
}
