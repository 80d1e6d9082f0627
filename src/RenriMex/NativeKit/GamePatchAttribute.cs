/*
 * Declares a patch target as a type, a member name, an optional overload signature and a
 * GamePatchKind. Every shorter constructor chains into the four-argument one, which fills in null
 * for the signature and GamePatchKind.Method for the kind. Because AllowMultiple is set, one patch
 * class can carry several targets, each resolved from its own attribute instance.
 */
using System;
using HarmonyLib;

namespace RenriMex.NativeKit;

/// <summary>
/// Declares a game method to patch. The attributed class holds the Harmony
/// methods (Prefix, Postfix and the like) for that target.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
internal sealed class GamePatchAttribute : Attribute
{
    public Type Type { get; }
    public string Member { get; }
    /// <summary>
    /// Exact parameter types when the target is overloaded. Null = not
    /// overloaded.
    /// </summary>
    public Type[]? Args { get; }
    public GamePatchKind Kind { get; }

    public GamePatchAttribute() { }
    public GamePatchAttribute(Type type, string member)
        : this(type, member, null, GamePatchKind.Method) { }
    public GamePatchAttribute(Type type, string member, Type[]? args)
        : this(type, member, args, GamePatchKind.Method) { }
    public GamePatchAttribute(Type type, string member, GamePatchKind kind)
        : this(type, member, null, kind) { }
    public GamePatchAttribute(Type type, string member, Type[]? args, GamePatchKind kind)
    {
        Type = type;
        Member = member;
        Args = args;
        Kind = kind;
    }
}
