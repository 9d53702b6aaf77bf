/*
 * What the loader hands a mod's load callback for one save-data key.
 */
namespace RenriMex.NativeKit
{
    /// <summary>
    /// The stored string, the version it was saved with, and whether the save held the key at all.
    /// </summary>
    public sealed class SaveLoad
    {
        public SaveLoad(string data, int version, bool existed)
        {
            Data = data;
            Version = version;
            Existed = existed;
        }

        public string Data { get; }
        public int Version { get; }
        public bool Existed { get; }
    }
}
