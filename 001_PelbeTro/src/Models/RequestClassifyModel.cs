/*
 * Reply wrapper with a float Code and Data as a list of ClassifyModel items.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace PelbeTro.Models
{
    public class RequestClassifyModel
    {
        public string Msg { get; set; }
        public float Code { get; set; }
        public List<ClassifyModel> Data {  get; set; }
    }
}
