/*
 * Entity holding a user's stored fields. OnDTOConvert copies them onto a UserDTO target, and the
 * cast makes any other target type throw InvalidCastException.
 */
using Framework.Core.Utils;
using System.Diagnostics;

namespace Framework.Core.Acc;

[DebuggerDisplay("{GetType().Name,nq}: {Id}, {Name}")]
public class User : IDTOConvertable {

    public int Id { get; set; }
    public string? Name { get; set; } = null;
    /// <summary>
    /// Both timestamps default to the UTC time of construction.
    /// </summary>
    public DateTime CreatedTime { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedTime { get; set; } = DateTime.UtcNow;
    public string? PictureUrl { get; set; }
    public string? Password { get; set; }
    public string? Permissions { get; set; }
    public string? Email { get; set; }

    // I.DTOConvertable
    public virtual void OnDTOConvert(object trg, DTOConverter ctx) {
        // Password is not copied, so converted DTOs carry no password value.
        var c = (UserDTO)trg;
        c.Id = Id;
        c.Name = Name;
        c.CreatedTime = CreatedTime;
        c.UpdatedTime = UpdatedTime;
        c.PictureUrl = PictureUrl;
        c.Permissions = Permissions;
        c.Email = Email;
    }
}
