/*
 * One JSON request line; an id absent from the JSON defaults to a fresh GUID.
 */
using System.Text.Json;

namespace LuaTester_VSCode_Extension_Server.Models
{
    public class Request
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Command { get; set; } = "";
        public JsonElement Data { get; set; }
    }
}
