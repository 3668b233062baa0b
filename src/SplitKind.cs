/*
 * What a split acts on: nothing, a resource pack, or a consumable.
 */
namespace SelroTra.StackProMax
{
    internal enum SplitKind
    {
        None,
        ResourcePack,
        Consumable
    }
}
