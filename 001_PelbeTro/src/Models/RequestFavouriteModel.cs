/*
 * Reply wrapper whose Data is a FavouriteState. FavouriteState exposes public fields, which
 * Newtonsoft fills by default.
 */
using Newtonsoft.Json;

namespace PelbeTro.Models
{
    public class FavouriteState
    {
        public string description;
        public int Status;
    }
    public class FavouriteRequestModel
    {
        public string Msg { get; set; }
        public float Code { get; set; }
        public FavouriteState Data { get; set; }
    }
}
