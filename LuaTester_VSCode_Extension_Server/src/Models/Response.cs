/*
 * JSON reply; Id ties it to a request or message kind, Error gives failure text.
 */
namespace LuaTester_VSCode_Extension_Server.Models
{
    public class Response
    {
        public string Id { get; set; } = "";
        public bool Success { get; set; }
        public object? Result { get; set; }
        public string? Error { get; set; }

    }
}
