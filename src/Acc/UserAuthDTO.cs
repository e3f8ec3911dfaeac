/*
 * Carries a name and password pair, both null by default.
 */
namespace Framework.Core.Acc {
    public class UserAuthDTO {

        public string? Name { get; set; } = null;
        public string? Password { get; set; } = null;

    }
}
