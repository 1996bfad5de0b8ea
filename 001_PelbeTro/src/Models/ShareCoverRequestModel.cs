/*
 * Reply wrapper with a float Code whose Data is a single string.
 */
namespace PelbeTro.Models
{
    public class ShareCoverRequestModel
    {
        public string Msg { get; set; }
        public float Code { get; set; }
        public string Data { get; set; }
    }
}
