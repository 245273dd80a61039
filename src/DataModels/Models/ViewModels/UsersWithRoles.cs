using CALBEDOR.Model;

namespace DataModels.Models.ViewModels
{
    public class UsersWithRoles
    {
        public ApplicationUser user { get; set; }
        public List<ApplicationRoles> roles { get; set; }
    }
}
