/*
 * A shared first-index constant and a null test that, as an extension method, works even when
 * called on a null reference.
 */
namespace Mobile.Util.Common
{
    public static class Constants
    {
        // First item of a list/spinner.
        public const int ZeroIndex = 0;
    }

    public static class ObjectExtensions
    {
        public static bool IsNotNull(this object value)
        {
            return value != null;
        }
    }
}
