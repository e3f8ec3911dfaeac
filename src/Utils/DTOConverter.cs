/*
 * Converts IDTOConvertable sources into new TRES objects. The map returns the same result for a
 * source seen before, so shared or cyclic references stay intact.
 */
using System.Diagnostics.CodeAnalysis;
namespace Framework.Core.Utils
{
    public class DTOConverter
    {
        private Dictionary<IDTOConvertable, object> _map = new();

        [return: NotNullIfNotNull(nameof(src))]
        public TRES Convert<TRES>(IDTOConvertable src)
            where TRES : class, new()
        {
            if (src == null)
                return null!;

            if (_map.TryGetValue(src, out var o))
                return (TRES)o;

            TRES res = new();
            // Registering before OnDTOConvert runs lets a cycle back to src return res instead of
            // recursing.
            _map.Add(src, res);
            src.OnDTOConvert(res, this);
            return res;
        }
    }
}
