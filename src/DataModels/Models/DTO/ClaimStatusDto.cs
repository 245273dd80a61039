namespace DataModels.Models.DTO
{
    public class ClaimStatusDto
    {
        public string claimValue { get; set; }
        public bool? status { get; set; }
    }
}
