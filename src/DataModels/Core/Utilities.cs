using System.Security.Claims;

namespace DataModels.Core
{
    public static class Utilities
    {
        // The signed-in user's id, from the "userId" claim that login puts in the token.
        public static int GetUserId(ClaimsPrincipal user)
        {
            return int.Parse(user.FindFirst("userId").Value);
        }
    }
}
