using Microsoft.AspNetCore.Identity;

namespace CALBEDOR.Model
{
    public class ApplicationRoles : IdentityRole<int>
    {
        public string Description { get; set; }
        public DateTime UpdatedDate { get; set; }
        public int UpdatedBy { get; set; }
        public ICollection<IdentityRoleClaim<int>> Claims { get; set; }
    }
}
