/*
 * Exposes an ASP.NET Core API for signing in and for managing users, roles and their permission
 * claims through ASP.NET Core Identity. Login checks a password, stores the user id in session and
 * returns a signed JWT that carries the user's roles and the values of the user's own claims. The
 * admin actions create, read, update and delete users and roles. Claims are stored with the type
 * "permission", and their values come from ApplicationPermissions.GetPermissionByValue. Most
 * actions catch any exception and turn it into a 400 response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using CALBEDOR.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using DataModels;
using DataModels.Models;
using DataModels.Models.DTO;
using DataModels.Models.ViewModels;
using DataModels.Core;
using Newtonsoft.Json;
using CALBEDOR.Data;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;
using System.Net.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Web;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


namespace CALBEDOR.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AccountController : ControllerBase
    {
        /// <summary>
        /// Identity managers and the EF context are injected per request; some actions read tables
        /// straight through _context and others go through the managers.
        /// </summary>
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly RoleManager<ApplicationRoles> _roleManager;
        private readonly SignInManager<ApplicationUser> _signInManager;
        private readonly ApplicationDbContext _context;
        private readonly IConfiguration _config;

        public AccountController(UserManager<ApplicationUser> userManager, SignInManager<ApplicationUser> signInManager, IConfiguration config, RoleManager<ApplicationRoles> roleManager, ApplicationDbContext context)

        {
            _userManager = userManager;
            _signInManager = signInManager;
            _config = config;
            _roleManager = roleManager;
            _context = context;
        }

        /// <summary>
        /// Open to anonymous callers because it is how a caller gets its bearer token in the first
        /// place.
        /// </summary>
        [AllowAnonymous]
        [HttpPost("login")]
        public async Task<IActionResult> LoginAsync([FromBody] UserLoginDto loginDto)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // An unknown user name returns 400, but a wrong password returns 200 with an error
            // field, so clients must check the body as well as the status.
            var user = await _userManager.FindByNameAsync(loginDto.UserName);
            if (user == null)
            {
                return BadRequest("Email or password is incorrect");
            }

            // The false argument means failed attempts do not count toward account lockout.
            var result = await _signInManager.CheckPasswordSignInAsync(user, loginDto.password, false);
            if (result.Succeeded)
            {
                await _signInManager.RefreshSignInAsync(user);
                // Requires session middleware to be configured, or HttpContext.Session throws.
                HttpContext.Session.SetString("UserId", user.Id.ToString());
                var roleinfo = await _userManager.GetRolesAsync(user);
                // Loads only claims attached directly to the user; claims stored on the user's
                // roles are not read here, so they never reach the "permissions" claim.
                var userInfo = await _context.Users.Include(x => x.Claims).Where(u => u.Id == user.Id).Select(x => x.Claims).FirstOrDefaultAsync();

                var claimsList = userInfo.Select(x => x.ClaimValue);

                // Roles appear twice: once as a single comma-joined "role" claim, and again as one
                // ClaimTypes.Role claim per role (appended by Concat), so both styles of role
                // check work. For roles Admin and Editor that gives "Admin,Editor" plus two
                // separate role claims.
                var claims = new[]
                    {
                        new Claim("amr", "pwd"),
               new Claim("aud", "calbedor_api"),
               new Claim("client_id", "calbedor_spa"),
               new Claim(ClaimTypes.Name,user.UserName),
                new Claim(ClaimTypes.Email, user.Email),
                new Claim("userId",user.Id.ToString()),
                new Claim("role", String.Join(",",roleinfo)),
                new Claim("name",user.UserName),
                                new Claim("permissions", String.Join(",",claimsList)),
                                    new Claim("userId",user.Id.ToString()),
                                        new Claim("email",user.Email)
                    }.Concat(roleinfo.Select(role => new Claim(ClaimTypes.Role, role)));


                // The configured key string is UTF-8 encoded and used as the HMAC-SHA512 secret; a
                // missing Jwt:Key makes GetBytes throw.
                var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_config["Jwt:Key"]));
                var creds = new SigningCredentials(key, "HS512");

                // The issuer value is passed as both issuer and audience. No expiry or not-before
                // time is passed.
                var token = new JwtSecurityToken(_config["Jwt:Issuer"],
                  _config["Jwt:Issuer"],
                  claims,
                  signingCredentials: creds);

                return Ok(new { access_token = new JwtSecurityTokenHandler().WriteToken(token), token_type = "Bearer" });

            }
            else
            {
                return Ok(new { error = "Password is incorrect. Please try again" });
            }

        }

        /// <summary>
        /// Returns every user paired with the full role objects that user holds.
        /// </summary>
        [HttpGet("get-all-users")]
        public async Task<IActionResult> getUsers()
        {
            try
            {
                var listOfUsers = new List<UsersWithRoles>();
                var users = await _context.Users.Include(x => x.Roles).ToListAsync();
                foreach (var user in users)
                {
                    var listOfRoles = new List<ApplicationRoles>();
                    foreach (var role in user.Roles)
                    {
                        // One role lookup per user-role link. For example, 3 users with 2 roles
                        // each cost 6 FindByIdAsync calls after the initial query.
                        var applicationRole = await _roleManager.FindByIdAsync(role.RoleId.ToString());
                        listOfRoles.Add(applicationRole);
                    }

                    listOfUsers.Add(new UsersWithRoles
                    {
                        user = user,
                        roles = listOfRoles
                    });
                }
                return Ok(listOfUsers);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Creates the role first, then attaches permission claims. Claims are only added once
        /// creation succeeds.
        /// </summary>
        [HttpPost("createRole")]
        public async Task<IActionResult> createRole([FromBody] CreateRoleDto role)
        {
            try
            {
                var roleData = new ApplicationRoles();
                roleData.Name = role.roleName;
                roleData.Description = role.description;
                // Timestamp is stored in UTC here, whereas the user actions use local time.
                roleData.UpdatedDate = DateTime.UtcNow;
                roleData.UpdatedBy = Utilities.GetUserId(User);
                var result = await _roleManager.CreateAsync(roleData);
                if (result.Succeeded)
                {


                    foreach (string claim in role.claims)
                    {
                        await _roleManager.AddClaimAsync(roleData, new Claim("permission", ApplicationPermissions.GetPermissionByValue(claim)));
                    }
                }
                else
                {
                    return BadRequest(result.Errors);
                }




                return Ok(roleData);
            }
            catch (Exception ex)
            {
                return BadRequest(ex);
            }
        }

        /// <summary>
        /// Creates an Identity user whose email is set to the user name, then assigns the requested
        /// roles and permission claims.
        /// </summary>
        [HttpPost("createUser")]
        public async Task<IActionResult> createUser(CreateUserDto userData)
        {
            try
            {
                var account = new ApplicationUser();
                account.UserName = userData.userName;
                account.Email = userData.userName;
                account.FullName = userData.fullName;
                account.UpdatedDate = DateTime.Now;
                account.UpdatedBy = Utilities.GetUserId(User);
                // CreateAsync hashes the password and runs Identity's user and password
                // validators; any failure returns their errors before roles or claims are touched.
                var result = await _userManager.CreateAsync(account, userData.password);
                if (!result.Succeeded)
                {
                    return BadRequest(result.Errors);
                }

                // Role names that do not exist are skipped silently rather than failing the
                // request.
                foreach (string role in userData.roles)
                {
                    var existingRole = await _roleManager.FindByNameAsync(role);
                    if (existingRole != null)
                    {
                        await _userManager.AddToRoleAsync(account, role);
                    }

                }
                // The account already exists at this point, so an exception in this loop returns
                // 400 while the created user stays in the store.
                foreach (string claim in userData.claims)
                {
                    await _userManager.AddClaimAsync(account, new Claim("permission", ApplicationPermissions.GetPermissionByValue(claim)));
                }


                return Ok(account);
            }
            catch (Exception ex)
            {
                return BadRequest(ex);
            }
        }

        /// <summary>
        /// Deletes a user unless that user holds the Administrator role.
        /// </summary>
        [HttpPost("delete-user")]
        public async Task<IActionResult> deleteUser(DeleteUserDto userData)
        {
            try
            {
                var user = await _userManager.FindByIdAsync(userData.userId.ToString());
                // An unknown id gives a null user, and IsInRoleAsync then throws
                // ArgumentNullException, which the catch turns into 400.
                if (!await _userManager.IsInRoleAsync(user, "Administrator"))
                {
                    await _userManager.DeleteAsync(user);
                    return Ok();
                }
                return BadRequest("Cannot delete admin user");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }

        }


        /// <summary>
        /// Refuses to delete the role named exactly "Administrator"; any other name is looked up
        /// and deleted.
        /// </summary>
        [HttpPost("delete-role")]
        public async Task<IActionResult> deleteRole(DeleteRole roleData)
        {
            try
            {
                if (roleData.roleName != "Administrator")
                {
                    // A name that matches no role yields null, and DeleteAsync then throws, which
                    // the catch returns as 400.
                    var role = await _roleManager.FindByNameAsync(roleData.roleName);
                    await _roleManager.DeleteAsync(role);
                    return Ok();
                }

                return BadRequest("Cannot delete Admin Role");


            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }

        }

        /// <summary>
        /// Applies profile fields, then reconciles claims and roles against per-entry status flags,
        /// and optionally resets the password.
        /// </summary>
        [HttpPost("updateuser")]
        public async Task<IActionResult> updateUser(UpdateUserDto userData)
        {
            try
            {
                var user = await _userManager.FindByIdAsync(userData.userId.ToString());
                user.UserName = userData.userName;
                user.FullName = userData.fullName;
                // Email is kept equal to the user name, matching createUser.
                user.Email = userData.userName;
                user.UpdatedDate = DateTime.Now;
                user.UpdatedBy = Utilities.GetUserId(User);
                // Recomputes the normalized name and email, which Identity uses for lookups such
                // as FindByNameAsync.
                await _userManager.UpdateNormalizedUserNameAsync(user);
                await _userManager.UpdateNormalizedEmailAsync(user);

                //Check if there  any claim that has been updated
                var userClaim = await _userManager.GetClaimsAsync(user);
                var claimsExist = userClaim.Select(x => x.Value);
                IList<string> userRoles = await _userManager.GetRolesAsync(user);
                foreach (var claim in userData.claims)
                {
                    // Entries whose status is neither true nor false are skipped, leaving that
                    // claim unchanged.
                    if (claim.status == true)
                    {
                        // The raw requested value is compared with the stored claim values; the
                        // stored claim is built from GetPermissionByValue.
                        if (!claimsExist.Contains(claim.claimValue))
                        {
                            await _userManager.AddClaimAsync(user, new Claim("permission", ApplicationPermissions.GetPermissionByValue(claim.claimValue)));
                        }
                    }
                    else if (claim.status == false)
                    {
                        // Removal is attempted without first checking that the claim exists.
                        await _userManager.RemoveClaimAsync(user, new Claim("permission", ApplicationPermissions.GetPermissionByValue(claim.claimValue)));
                    }

                }
                // userRoles was read before this loop, so it does not reflect roles added earlier
                // in the same request.
                foreach (var role in userData.roles)
                {
                    if (role.status == true)
                    {
                        if (!userRoles.Contains(role.roleName))
                        {
                            await _userManager.AddToRoleAsync(user, role.roleName);
                        }
                    }
                    else if (role.status == false)
                    {
                        await _userManager.RemoveFromRoleAsync(user, role.roleName);
                    }
                }

                if (userData.isPassWordChange == true)
                {
                    // A reset token is generated and spent immediately, so the new password is set
                    // without knowing the old one. It still has to pass the password validators.
                    var userUpdated = await _userManager.ResetPasswordAsync(user, await _userManager.GeneratePasswordResetTokenAsync(user), userData.password);
                    if (!userUpdated.Succeeded)
                    {
                        // Claim and role changes above were already issued and are not undone when
                        // the reset fails.
                        return BadRequest(userUpdated.Errors);
                    }
                }


                // Saves anything still pending on the controller's context, such as the profile
                // fields set above.
                await _context.SaveChangesAsync();
                return Ok(user);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpGet("get-roles")]
        public async Task<IActionResult> getRoles()
        {
            // Loads all roles with their claims in one synchronous query inside the async action.
            var roles = _roleManager.Roles.Include(x => x.Claims).ToList();

            return Ok(roles);
        }

        [HttpGet("get-role-claims")]
        public async Task<IActionResult> getRoleClaims(string roleName)
        {
            try
            {
                // An unknown role name leaves role null, so role.Id throws and the catch returns
                // 400.
                var role = await _roleManager.FindByNameAsync(roleName);
                var claims = await _context.RoleClaims.Where(x => x.RoleId == role.Id).Select(x => x.ClaimValue).ToListAsync();
                return Ok(claims);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }


        }

        [HttpGet("get-user-byid")]
        public async Task<IActionResult> getUserById(int id)
        {
            try
            {
                // An unknown id yields Ok with a null value; ASP.NET Core's default formatters
                // send that as 204 with no body, not 404.
                var user = await _context.Users.Include(x => x.Roles).Include(x => x.Claims).SingleOrDefaultAsync(x => x.Id == id);
                return Ok(user);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpGet("get-role-byid")]
        public async Task<IActionResult> getRoleInfo(int id)
        {
            try
            {
                var role = await _context.Roles.Include(x => x.Claims).SingleOrDefaultAsync(x => x.Id == id);

                return Ok(role);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Renames a role, updates its description and reconciles its permission claims against
        /// per-entry status flags.
        /// </summary>
        [HttpPost("update-role")]
        public async Task<IActionResult> updateRole(UpdateRoleDto roleDto)
        {
            try
            {
                var role = await _roleManager.FindByIdAsync(roleDto.roleId.ToString());
                role.Name = roleDto.rolename;
                role.UpdatedDate = DateTime.Now;
                role.Description = roleDto.description;
                role.UpdatedBy = Utilities.GetUserId(User);
                // Recomputes the normalized role name so that FindByNameAsync finds the role under
                // its new name.
                await _roleManager.UpdateNormalizedRoleNameAsync(role);
                //Check if there  any claim that has been updated
                var claims = await _roleManager.GetClaimsAsync(role);
                var existingClaims = claims.Select(x => x.Value).ToList(); // Retrieve existing claims from the role

                foreach (var claim in roleDto.claims)
                {
                    if (claim.status == true)
                    {
                        if (!existingClaims.Contains(claim.claimValue))
                        {
                            await _roleManager.AddClaimAsync(role, new Claim("permission", ApplicationPermissions.GetPermissionByValue(claim.claimValue)));
                        }
                    }
                    else if (claim.status == false)
                    {
                        // Unlike updateUser, removal happens only when the value is among the
                        // role's current claims.
                        if (existingClaims.Contains(claim.claimValue))
                        {
                            await _roleManager.RemoveClaimAsync(role, new Claim("permission", ApplicationPermissions.GetPermissionByValue(claim.claimValue)));
                        }
                    }
                }

                await _context.SaveChangesAsync();
                return Ok(role);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Writes a fixed HttpOnly cookie, then fetches variables from a data service over HTTP and
        /// passes its body straight back.
        /// </summary>
        [HttpGet("set-cookie")]
        public async Task<IActionResult> SetCookie()
        {
            var cookieOptions = new CookieOptions
            {
                HttpOnly = true,
                IsEssential = true
            };

            // The cookie is appended to the response before the outbound call, so it is sent even
            // when the call fails.
            Response.Cookies.Append("authToken", "YOUR_AUTH_TOKEN", cookieOptions);
            using (var httpClientHandler = new HttpClientHandler())
            {
                using (var httpClient = new HttpClient(httpClientHandler))
                {
                    try
                    {
                        var apiUrl = "http://edgeappdataservice:4203/Dataservice/Variables";
                        var response = await httpClient.GetAsync(apiUrl);

                        if (response.IsSuccessStatusCode)
                        {
                            var responseBody = await response.Content.ReadAsStringAsync();
                            Console.WriteLine("Response Body:");
                            Console.WriteLine(responseBody);
                            // Returns the upstream body unchanged with a JSON content type,
                            // without parsing it.
                            return Content(responseBody, "application/json");
                        }

                        else
                        {

                            // On a non-success status, the whole HttpResponseMessage is serialized
                            // into the 400 body.
                            return BadRequest(new { message = response });
                        }

                    }
                    catch (HttpRequestException ex)
                    {
                        // Only network-level failures are caught here. Other exceptions propagate
                        // to the framework.
                        return BadRequest(new { message = ex.Message });
                    }
                }
            }



        }







    }
}
