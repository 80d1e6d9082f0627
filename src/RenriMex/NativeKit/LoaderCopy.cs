/*
 * When another copy of Harmony is loaded in the process (the loader's), patches can go through
 * that copy so every add-on's patches on a method share one Harmony. TryCreate makes a Harmony
 * instance in that copy by reflection, and Patch wraps each patch method in that copy's
 * HarmonyMethod. A patch class whose methods or attributes name this add-on's own Harmony types
 * (a transpiler's CodeInstruction, say) cannot be handed over: TouchesOwnHarmony finds those.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.NativeKit;

internal sealed class LoaderCopy
{
    private static Assembly OwnHarmony => typeof(Harmony).Assembly;

    private readonly object _harmony;
    private readonly ConstructorInfo _wrap;
    private readonly MethodInfo _patch;

    private LoaderCopy(object harmony, ConstructorInfo wrap, MethodInfo patch)
    {
        _harmony = harmony;
        _wrap = wrap;
        _patch = patch;
    }

    /// <summary>
    /// Null when no other 0Harmony is loaded, or when that copy lacks Harmony(string),
    /// HarmonyMethod(MethodInfo) or Patch(MethodBase, HarmonyMethod × 4).
    /// </summary>
    public static LoaderCopy TryCreate(string id)
    {
        try
        {
            var copy = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a != OwnHarmony && a.GetName().Name == "0Harmony")
                .OrderByDescending(a => a.GetName().Version)
                .FirstOrDefault();
            if (copy == null) return null;
            var harmonyType = copy.GetType("HarmonyLib.Harmony");
            var methodType = copy.GetType("HarmonyLib.HarmonyMethod");
            if (harmonyType == null || methodType == null) return null;
            var wrap = methodType.GetConstructor(new[] { typeof(MethodInfo) });
            var patch = harmonyType.GetMethod("Patch", new[] { typeof(MethodBase), methodType, methodType, methodType, methodType });
            if (wrap == null || patch == null) return null;
            return new LoaderCopy(Activator.CreateInstance(harmonyType, id), wrap, patch);
        }
        catch { return null; }
    }

    /// <summary>
    /// True when the method's return or parameter types, or the attributes on it or on its
    /// declaring type, come from this add-on's own Harmony.
    /// </summary>
    public static bool TouchesOwnHarmony(MethodInfo m)
    {
        if (m == null) return false;
        try
        {
            if (Own(m.ReturnType) || m.GetParameters().Any(p => Own(p.ParameterType))) return true;
            var attrs = m.GetCustomAttributes(false).Concat(m.DeclaringType?.GetCustomAttributes(false) ?? Array.Empty<object>());
            return attrs.Any(a => Own(a.GetType()));
        }
        // Whatever cannot be read is kept on the own Harmony, which surely understands it.
        catch { return true; }
    }

    private static bool Own(Type t)
    {
        if (t == null) return false;
        if (t.HasElementType) return Own(t.GetElementType());
        if (t.Assembly == OwnHarmony) return true;
        return t.IsGenericType && t.GetGenericArguments().Any(Own);
    }

    /// <summary>
    /// methods: prefix, postfix, transpiler, finalizer, nulls allowed.
    /// </summary>
    public void Patch(MethodBase target, MethodInfo[] methods)
    {
        var args = new object[5];
        args[0] = target;
        for (int i = 0; i < 4; i++)
            if (methods != null && i < methods.Length && methods[i] != null)
                args[i + 1] = _wrap.Invoke(new object[] { methods[i] });
        try { _patch.Invoke(_harmony, args); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
