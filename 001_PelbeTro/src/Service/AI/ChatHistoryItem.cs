/*
 * Plain data holder that pairs a chat message's role with its text content and has no behavior of
 * its own.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelbeTro.Service.Network;
using PelbeTro.Service.Security;

namespace PelbeTro.Service.AI
{
    public class ChatHistoryItem
    {
        public string Role { get; set; }
        public string Content { get; set; }
    }
}
