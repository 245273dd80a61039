namespace DataModels.Models.DTO
{
    public class UpdateRoleDto
    {
        public int roleId { get; set; }
        public string rolename { get; set; }
        public string description { get; set; }
        public List<ClaimStatusDto> claims { get; set; }
    }
}
