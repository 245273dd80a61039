namespace DataModels.Models.DTO
{
    public class DeleteUserDto
    {
        public int userId { get; set; }
    }
}
