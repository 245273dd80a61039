namespace DataModels.Models.DTO
{
    public class DeleteRole
    {
        public string roleName { get; set; }
    }
}
