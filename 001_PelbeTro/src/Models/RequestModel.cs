/*
 * Generic reply wrapper with an integer Code and untyped Data.
 */
namespace PelbeTro.Models
{
    public class RequestModel
    {
        public string Msg { get; set; }
        public int Code { get; set; }
        public object Data { get; set; }
    }
}
