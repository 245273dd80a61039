using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CALBEDOR.Tests
{
    // One class, so that its tests run one at a time: the set-cookie test changes HttpClient.DefaultProxy.
    public class AccountTests : IClassFixture<AccountTests.Api>
    {
        public class Api : WebApplicationFactory<Program>
        {
            private readonly string _database = Path.Combine(Path.GetTempPath(), $"calbedor-test-{Guid.NewGuid():N}.db");

            protected override void ConfigureWebHost(IWebHostBuilder builder)
            {
                builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={_database}");
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                SqliteConnection.ClearAllPools();
                File.Delete(_database);
            }
        }

        private const string Password = "Pass#1234";
        private readonly Api _api;

        public AccountTests(Api api)
        {
            _api = api;
        }

        private async Task<HttpResponseMessage> Login(string userName, string password)
        {
            return await _api.CreateClient().PostAsJsonAsync("api/Account/login", new { userName, password });
        }

        private async Task<HttpClient> Admin()
        {
            var admin = _api.Services.GetRequiredService<IConfiguration>().GetSection("Admin");
            var client = _api.CreateClient();
            var token = (await Json(await Login(admin["UserName"], admin["Password"])))["access_token"];
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token);
            return client;
        }

        private static async Task<JsonNode> Json(HttpResponseMessage response)
        {
            return JsonNode.Parse(await response.Content.ReadAsStringAsync());
        }

        private static string NewName()
        {
            return $"t{Guid.NewGuid():N}@test.io";
        }

        private static async Task<JsonNode> CreateUser(HttpClient client, string userName, string[] roles, string[] claims)
        {
            var response = await client.PostAsJsonAsync("api/Account/createUser", new { userName, fullName = "Test User", password = Password, roles, claims });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await Json(response);
        }

        private static async Task<JsonNode> CreateRole(HttpClient client, string roleName, params string[] claims)
        {
            var response = await client.PostAsJsonAsync("api/Account/createRole", new { roleName, description = "made by a test", claims });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await Json(response);
        }

        private static IEnumerable<string> Values(JsonNode items, string name)
        {
            return items.AsArray().Select(x => (string)x[name]);
        }

        [Fact]
        public async Task Login_GivesABearerTokenThatOpensTheApi()
        {
            var client = await Admin();
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/Account/get-all-users")).StatusCode);
            var admin = _api.Services.GetRequiredService<IConfiguration>().GetSection("Admin");
            Assert.NotNull((await Json(await Login(admin["UserName"].ToUpperInvariant(), admin["Password"])))["access_token"]);
            Assert.Equal("Password is incorrect. Please try again", (string)(await Json(await Login(admin["UserName"], "wrong")))["error"]);
            Assert.Equal(HttpStatusCode.BadRequest, (await Login(NewName(), Password)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _api.CreateClient().GetAsync("api/Account/get-all-users")).StatusCode);
        }

        [Fact]
        public async Task GetAllUsers_AndGetUserById_GiveTheUsersWithTheirRolesAndClaims()
        {
            var client = await Admin();
            var name = NewName();
            var id = (int)(await CreateUser(client, name, new[] { "Administrator" }, new[] { "users.view" }))["id"];
            var listed = (await Json(await client.GetAsync("api/Account/get-all-users"))).AsArray().Single(x => (string)x["user"]["userName"] == name);
            Assert.Equal(new[] { "Administrator" }, Values(listed["roles"], "name"));
            var user = await Json(await client.GetAsync($"api/Account/get-user-byid?id={id}"));
            Assert.Single(user["roles"].AsArray());
            Assert.Equal(new[] { "users.view" }, Values(user["claims"], "claimValue"));
        }

        [Fact]
        public async Task CreateUser_PutsTheUserInEachRole_AndItsClaimsInItsToken()
        {
            var client = await Admin();
            var role = NewName();
            await CreateRole(client, role);
            var name = NewName();
            var created = await CreateUser(client, name, new[] { role, "Administrator" }, new[] { "users.view", "roles.view" });
            Assert.Null(created["password"]);
            Assert.Equal(2, (await Json(await client.GetAsync($"api/Account/get-user-byid?id={(int)created["id"]}")))["roles"].AsArray().Count);
            var token = new JwtSecurityTokenHandler().ReadJwtToken((string)(await Json(await Login(name, Password)))["access_token"]);
            Assert.Equal("users.view,roles.view", token.Claims.First(c => c.Type == "permissions").Value);
            Assert.Equal(new[] { "Administrator", role }, token.Claims.Where(c => c.Type == ClaimTypes.Role).Select(c => c.Value).OrderBy(v => v));
            var roleless = NewName();
            await CreateUser(client, roleless, new string[0], new string[0]);
            Assert.NotNull((await Json(await Login(roleless, Password)))["access_token"]);
            var taken = await client.PostAsJsonAsync("api/Account/createUser", new { userName = name, fullName = "Again", password = Password, roles = new[] { role }, claims = new string[0] });
            Assert.Equal(HttpStatusCode.BadRequest, taken.StatusCode);
        }

        [Fact]
        public async Task UpdateUser_ChangesNameClaimsRolesAndPassword()
        {
            var client = await Admin();
            var role = NewName();
            var roleId = (int)(await CreateRole(client, role))["id"];
            var id = (int)(await CreateUser(client, NewName(), new[] { "Administrator" }, new[] { "users.view" }))["id"];
            var name = NewName();
            var response = await client.PostAsJsonAsync("api/Account/updateuser", new
            {
                userId = id,
                userName = name,
                fullName = "Renamed",
                claims = new[] { new { claimValue = "roles.manage", status = true }, new { claimValue = "users.view", status = false } },
                roles = new[] { new { roleName = role, status = true }, new { roleName = "Administrator", status = false } },
                isPassWordChange = true,
                password = "Changed#987"
            });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var user = await Json(await client.GetAsync($"api/Account/get-user-byid?id={id}"));
            Assert.Equal(name, (string)user["email"]);
            Assert.Equal("Renamed", (string)user["fullName"]);
            Assert.Equal(new[] { "roles.manage" }, Values(user["claims"], "claimValue"));
            Assert.Equal(roleId, (int)user["roles"].AsArray().Single()["roleId"]);
            Assert.NotNull((await Json(await Login(name, Password)))["error"]);
            Assert.NotNull((await Json(await Login(name, "Changed#987")))["access_token"]);
            var refused = await client.PostAsJsonAsync("api/Account/updateuser", new { userId = id, userName = name, fullName = "Renamed", claims = new object[0], roles = new object[0], isPassWordChange = true, password = "short" });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            var renamed = NewName();
            await client.PostAsJsonAsync("api/Account/updateuser", new { userId = id, userName = renamed, fullName = "Renamed", claims = new object[0], roles = new object[0], isPassWordChange = false });
            Assert.NotNull((await Json(await Login(renamed, "Changed#987")))["access_token"]);
        }

        [Fact]
        public async Task DeleteUser_RemovesTheUser()
        {
            var client = await Admin();
            var id = (int)(await CreateUser(client, NewName(), new string[0], new string[0]))["id"];
            var response = await client.PostAsJsonAsync("api/Account/delete-user", new { userId = id, roles = new[] { "Operator" } });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync($"api/Account/get-user-byid?id={id}")).StatusCode);
            var admin = (int)(await CreateUser(client, NewName(), new[] { "Administrator" }, new string[0]))["id"];
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/Account/delete-user", new { userId = admin, roles = new[] { "Operator" } })).StatusCode);
        }

        [Fact]
        public async Task RoleViews_GiveEachRoleWithItsClaims()
        {
            var client = await Admin();
            var name = NewName();
            var id = (int)(await CreateRole(client, name, "users.view"))["id"];
            var listed = (await Json(await client.GetAsync("api/Account/get-roles"))).AsArray().Single(x => (string)x["name"] == name);
            Assert.Equal(new[] { "users.view" }, Values(listed["claims"], "claimValue"));
            Assert.Equal(new[] { "users.view" }, Values((await Json(await client.GetAsync($"api/Account/get-role-byid?id={id}")))["claims"], "claimValue"));
            Assert.Equal(new[] { "users.view" }, (await Json(await client.GetAsync($"api/Account/get-role-claims?roleName={name}"))).AsArray().Select(x => (string)x));
        }

        [Fact]
        public async Task CreateRole_StoresDescriptionAndPermissionClaims()
        {
            var client = await Admin();
            var role = await CreateRole(client, NewName(), "roles.view", "roles.manage");
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/Account/createRole", new { roleName = (string)role["name"], description = "", claims = new string[0] })).StatusCode);
            Assert.Equal("made by a test", (string)role["description"]);
            Assert.Equal(new[] { "permission", "permission" }, Values(role["claims"], "claimType"));
            Assert.Equal(new[] { "roles.view", "roles.manage" }, Values(role["claims"], "claimValue"));
        }

        [Fact]
        public async Task UpdateRole_ChangesNameDescriptionAndClaims()
        {
            var client = await Admin();
            var id = (int)(await CreateRole(client, NewName(), "users.view"))["id"];
            var name = NewName();
            var response = await client.PostAsJsonAsync("api/Account/update-role", new
            {
                roleId = id,
                rolename = name,
                description = "changed",
                claims = new[] { new { claimValue = "users.manage", status = true }, new { claimValue = "users.view", status = false } }
            });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var role = await Json(await client.GetAsync($"api/Account/get-role-byid?id={id}"));
            Assert.Equal(name, (string)role["name"]);
            Assert.Equal("changed", (string)role["description"]);
            Assert.Equal(new[] { "users.manage" }, Values(role["claims"], "claimValue"));
            var renamed = NewName();
            await client.PostAsJsonAsync("api/Account/update-role", new { roleId = id, rolename = renamed, description = "changed", claims = new object[0] });
            Assert.Equal(new[] { "users.manage" }, (await Json(await client.GetAsync($"api/Account/get-role-claims?roleName={renamed}"))).AsArray().Select(x => (string)x));
        }

        [Fact]
        public async Task DeleteRole_RemovesTheRole()
        {
            var client = await Admin();
            var name = NewName();
            await CreateRole(client, name);
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/Account/delete-role", new { roleName = name })).StatusCode);
            Assert.DoesNotContain(name, Values(await Json(await client.GetAsync("api/Account/get-roles")), "name"));
        }

        [Fact]
        public async Task Refusals_AdminUser_AdministratorRole_UnknownPermission()
        {
            var client = await Admin();
            var user = await client.PostAsJsonAsync("api/Account/delete-user", new { userId = 1, roles = new[] { "Administrator" } });
            Assert.Equal(HttpStatusCode.BadRequest, user.StatusCode);
            Assert.Equal("Cannot delete admin user", await user.Content.ReadAsStringAsync());
            var role = await client.PostAsJsonAsync("api/Account/delete-role", new { roleName = "Administrator" });
            Assert.Equal(HttpStatusCode.BadRequest, role.StatusCode);
            Assert.Equal("Cannot delete Admin Role", await role.Content.ReadAsStringAsync());
            var permission = await client.PostAsJsonAsync("api/Account/createRole", new { roleName = NewName(), description = "", claims = new[] { "no.such.permission" } });
            Assert.Equal(HttpStatusCode.BadRequest, permission.StatusCode);
        }

        [Fact]
        public async Task SetCookie_AnswersTheEdgeDataServiceVariables_Or400WhenItIsGone()
        {
            var client = await Admin();
            var edge = WebApplication.Create();
            edge.Urls.Add("http://127.0.0.1:0");
            edge.MapGet("/Dataservice/Variables", () => "[\"Temperature\"]");
            await edge.StartAsync();
            var proxy = HttpClient.DefaultProxy;
            HttpClient.DefaultProxy = new WebProxy(edge.Urls.Single());
            try
            {
                var served = await client.GetAsync("api/Account/set-cookie");
                Assert.Equal(HttpStatusCode.OK, served.StatusCode);
                Assert.Equal("Temperature", (string)(await Json(served))[0]);
                Assert.Contains(served.Headers.GetValues("Set-Cookie"), c => c.StartsWith("authToken=") && c.Contains("httponly"));
                await edge.StopAsync();
                Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("api/Account/set-cookie")).StatusCode);
            }
            finally
            {
                HttpClient.DefaultProxy = proxy;
                await edge.DisposeAsync();
            }
        }
    }
}
