/*
 * Exposes a GET "get" action under the controller route that loads a user by id through
 * IUserService; UserEx registers it only when asked to.
 */
using System.Security.Claims;
using Framework.Core.Auth;
using Framework.Core.Controller;
using Framework.Core.Utils;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

namespace Framework.Core.User
{
    [ApiController]
    [Route("[controller]")]
    [DynamicController]
    public class UserController : ControllerBase
    {
        private readonly IUserService _userService;

        public UserController(IUserService userService) { _userService = userService; }


#pragma warning disable ASP0015 // Suggest using Route Group Builder
        [HttpGet("get")]
        [DynamicAuthorize()]
        public async Task<ActionResult<UserDTO>> Get(int id)
        {
            try
            {
                return await _userService.GetUserAsync(id);
            }
            catch (RestException)
            {
                return BadRequest("User not found");
            }
        }
    }
}
