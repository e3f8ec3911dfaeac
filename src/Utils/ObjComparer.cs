namespace Framework.Utils;

public static class ObjComparer
{
    /// <summary>Two nulls are equal; otherwise the values' own Equals decides.</summary>
    public static bool IsEqual(object? lhs, object? rhs)
        => ReferenceEquals(lhs, rhs) || (lhs != null && lhs.Equals(rhs));
}
