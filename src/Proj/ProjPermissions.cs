/*
 * Two string constants, the second extending the first by one segment.
 */
namespace Framework.Core.Proj;

public class ProjPermissions {
    public const string Root    = ".PX";
    public const string Members = ".PX.M";
}
