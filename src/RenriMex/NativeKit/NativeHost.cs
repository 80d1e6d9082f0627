/*
 * The host surface the RenriMex native loader publishes in AppDomain data, adapted like any other
 * spec by DelegateHost. The loader hands out one spec per mod id; the route the add-on came in by
 * is filled in when the loader leaves it out.
 */
using System;
using System.Collections.Generic;

namespace RenriMex.NativeKit;

public sealed class NativeHost : DelegateHost
{
    public NativeHost(string modId, string route, Action<string> log, string name)
        : base(SpecFrom(modId, route, log, name), log) { }

    private static Dictionary<string, object> SpecFrom(string modId, string route, Action<string> log, string name)
    {
        Dictionary<string, object> spec = null;
        if (AppDomain.CurrentDomain.GetData(LoaderRequired.LoaderKey) is Func<string, Dictionary<string, object>> loader)
            spec = loader(modId);
        if (spec == null)
        {
            log?.Invoke($"{name}: the RenriMex native loader gave no host for {modId}; settings keep their defaults and nothing is scheduled");
            spec = new Dictionary<string, object>();
        }
        if (!spec.ContainsKey("ModId")) spec["ModId"] = modId;
        if (!spec.ContainsKey("Route")) spec["Route"] = route;
        return spec;
    }
}
