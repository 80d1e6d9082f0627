/*
 * Keeps the underlying failure as the inner exception, so the cause stays available alongside the
 * patch message.
 */
using System;

namespace RenriMex.NativeKit;

/// <summary>
/// A [GamePatch] could not be resolved or applied.
/// </summary>
internal sealed class GamePatchException : Exception
{
    public GamePatchException(string message, Exception inner) : base(message, inner) { }
}
