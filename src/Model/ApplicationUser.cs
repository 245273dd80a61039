using Microsoft.AspNetCore.Identity;

namespace CALBEDOR.Model
{
    public class ApplicationUser : IdentityUser<int>
    {
        public string FullName { get; set; }
        public DateTime UpdatedDate { get; set; }
        public int UpdatedBy { get; set; }
        public ICollection<IdentityUserRole<int>> Roles { get; set; }
        public ICollection<IdentityUserClaim<int>> Claims { get; set; }
    }
}
