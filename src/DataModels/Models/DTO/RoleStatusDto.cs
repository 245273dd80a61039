namespace DataModels.Models.DTO
{
    public class RoleStatusDto
    {
        public string roleName { get; set; }
        public bool? status { get; set; }
    }
}
