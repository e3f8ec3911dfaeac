namespace Framework.Utils;

public static class ObjComparer
{
    /// <summary>Two nulls are equal; otherwise the values' own Equals decides.</summary>
    public static bool IsEqual(object? lhs, object? rhs)
        => ReferenceEquals(lhs, rhs) || (lhs != null && lhs.Equals(rhs));

    public static void ForEach<T>(this T[] arr, Action<T> onItem)
    {
        foreach (var item in arr)
            onItem(item);
    }
}
