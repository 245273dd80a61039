namespace DataModels.Models.DTO
{
    public class UserLoginDto
    {
        public string UserName { get; set; }
        public string password { get; set; }
    }
}
