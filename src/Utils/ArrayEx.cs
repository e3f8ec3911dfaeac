/*
 * Adds ForEach, calling an action on each array element in order.
 */
namespace Framework.Utils;

public static class ArrayEx
{
    public static void ForEach<T>(this T[] arr, Action<T> onItem)
    {
        foreach (var item in arr)
            onItem(item);
    }
}
