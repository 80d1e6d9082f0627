/*
 * Process-wide state shared between add-ons and between copies of the kit. Every loaded copy has
 * its own statics but all share the AppDomain, so the instances live in AppDomain data. Get
 * returns the one instance under a key, creating it under a lock that is itself kept in AppDomain
 * data. TryRead reads a capability another add-on published in the shared capability dictionary.
 */
using System;
using System.Collections.Generic;

namespace RenriMex.NativeKit;

public static class Shared
{
    /// <summary>
    /// Dictionary&lt;string, Func&lt;object&gt;&gt;, keyed "owner/name@version".
    /// </summary>
    internal const string CapabilitiesKey = "renrimex.native.capabilities";
    private const string GateKey = "renrimex.native.shared.gate";

    internal static string CapabilityKey(string owner, string name, int version) => $"{owner}/{name}@{version}";

    /// <summary>
    /// The gate object; created once per process under a lock on a type every copy shares.
    /// </summary>
    private static object Gate
    {
        get
        {
            var domain = AppDomain.CurrentDomain;
            if (domain.GetData(GateKey) is { } gate) return gate;
            lock (typeof(AppDomain))
            {
                gate = domain.GetData(GateKey);
                if (gate == null) domain.SetData(GateKey, gate = new object());
                return gate;
            }
        }
    }

    public static T Get<T>(string key) where T : class, new()
    {
        var domain = AppDomain.CurrentDomain;
        if (domain.GetData(key) is T found) return found;
        lock (Gate)
        {
            var stored = domain.GetData(key);
            if (stored is T t) return t;
            if (stored != null)
                throw new InvalidOperationException($"AppDomain data '{key}' holds a {stored.GetType().FullName}, not a {typeof(T).FullName}");
            t = new T();
            domain.SetData(key, t);
            return t;
        }
    }

    /// <summary>
    /// False when nothing is published under owner/name@version, when the provider throws or
    /// produces null, or when the result is not a T.
    /// </summary>
    public static bool TryRead<T>(string owner, string name, int version, out T value)
    {
        value = default;
        try
        {
            if (AppDomain.CurrentDomain.GetData(CapabilitiesKey) is not Dictionary<string, Func<object>> caps) return false;
            Func<object> get;
            lock (caps) caps.TryGetValue(CapabilityKey(owner, name, version), out get);
            // The provider runs outside the lock: it may read other capabilities.
            if (get?.Invoke() is not T t) return false;
            value = t;
            return true;
        }
        catch { return false; }
    }
}
