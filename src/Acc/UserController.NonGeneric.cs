/*
 * Serves a GET "get" action under the controller route that returns one user DTO for the id query
 * value. A RestException from the user service becomes a 400 response with a fixed message.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Framework.Core.Controller;
using Framework.Core.Utils;
using Framework.Core.Auth;

namespace Framework.Core.Acc;

[ApiController]
[Route("[controller]")]
[DynamicController]
public class UserController : ControllerBase {
    private readonly IUserService _userService;

    public UserController(IUserService userService) {
        _userService = userService;
    }

    [HttpGet("get")]
    [DynamicAuthorize]
    public async Task<ActionResult<UserDTO>> Get(int id) {
        try {
            return await _userService.GetUserAsync(id);
        } catch (RestException) {
            return BadRequest("User not found");
        }
    }
}
