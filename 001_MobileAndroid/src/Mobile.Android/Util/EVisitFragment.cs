/*
 * Describes an element with a read-only number and a settable added flag.
 */
namespace Mobile.Android
{
    public interface IHierarchicalElement
    {
        int Number { get; }
        bool Added { get; set; }
    }
}
