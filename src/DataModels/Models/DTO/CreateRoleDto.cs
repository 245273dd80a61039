namespace DataModels.Models.DTO
{
    public class CreateRoleDto
    {
        public string roleName { get; set; }
        public string description { get; set; }
        public List<string> claims { get; set; }
    }
}
