/*
 * Name and Url pair with no JSON attributes or validation.
 */
namespace PelbeTro.Models
{
    public class UserCover
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}
