/*
 * Appends any number of items to a list in one call, keeping their order.
 */
namespace ALTEVEL.Core.Service.Client.Extension;

internal static class ListExtension
{
    public static void AddParams<T>(this List<T> list, params T[] args)
    {
        list.AddRange(args);
    }
}
