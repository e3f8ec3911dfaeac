/*
 * Carries key id, optional expiry and raw bytes between KeyFactory and storage.
 */
namespace Framework.Core.Auth 
{
    public class RSAKeyDTO
    {
        public string Id { get; set; }=null!;
        public DateTime? ExpTime { get; set; }
        public byte[]? Key { get; set; }
    }
}
