/*
 * Which custom data gets published: nothing, the state, the item, or both.
 */
namespace SelroTra.StackProMax
{
    internal enum CustomDataPublish
    {
        Nothing,
        StateOnly,
        ItemOnly,
        ItemAndState
    }
}
