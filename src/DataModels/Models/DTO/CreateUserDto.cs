namespace DataModels.Models.DTO
{
    public class CreateUserDto
    {
        public string userName { get; set; }
        public string fullName { get; set; }
        public string password { get; set; }
        public List<string> roles { get; set; }
        public List<string> claims { get; set; }
    }
}
