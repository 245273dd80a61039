namespace DataModels.Models.DTO
{
    public class UpdateUserDto
    {
        public int userId { get; set; }
        public string userName { get; set; }
        public string fullName { get; set; }
        public List<ClaimStatusDto> claims { get; set; }
        public List<RoleStatusDto> roles { get; set; }
        public bool isPassWordChange { get; set; }
        public string password { get; set; }
    }
}
