/*
 * Typed read access to one declared setting; a mod reads the getter that fits the kind it
 * declared.
 */
namespace RenriMex.NativeKit
{
    /// <summary>
    /// A single setting row the mod declares; its kind (toggle, slider or choice)
    /// is fixed by the declaration, and value access is typed to match.
    /// </summary>
    public interface ISetting
    {
        bool Bool { get; }
        double Number { get; }
        int Int { get; }
        int Index { get; }
    }
}
