/*
 * What a RegisterSaveData load callback receives: whether the save held the key at all, the
 * version it was written with, and the data the save callback returned then.
 */
namespace RenriMex.NativeKit;

public sealed class SaveLoad
{
    /// <summary>False when the save has no entry for the key (Version is then 0, Data null).</summary>
    public bool Existed { get; }
    public int Version { get; }
    public string Data { get; }

    public SaveLoad(bool existed, int version, string data)
    {
        Existed = existed;
        Version = version;
        Data = data;
    }
}
