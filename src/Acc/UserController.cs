/*
 * Exposes a generic user lookup at the controller route plus "get", passing the id to the user
 * service.
 */
using Framework.Core.Auth;
using Framework.Core.Controller;
using Framework.Core.Utils;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Framework.Core.Acc;

[ApiController]
[Route("[controller]")]
[DynamicController]
public class UserController<T, TDTO>(IUserService<T, TDTO> userService) : ControllerBase where T : User, new() where TDTO : UserDTO, new() {
    private readonly IUserService<T, TDTO> _userService = userService;

    [HttpGet("get")]
    [DynamicAuthorize]
    public async Task<ActionResult<TDTO>> Get(int id) {
        try {
            return await _userService.GetUserAsync(id);
        } catch (RestException) {
            return BadRequest("User not found");
        }
    }
}
