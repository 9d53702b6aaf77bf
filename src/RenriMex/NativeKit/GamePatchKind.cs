/*
 * Which kind of game member a patch targets: an ordinary method, a property getter or setter, or a
 * constructor.
 */
namespace RenriMex.NativeKit
{
    internal enum GamePatchKind { Method, Getter, Setter, Constructor }
}
