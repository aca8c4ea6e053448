/*
 * Serializes and parses JSON with the shared options. Each outgoing message is written as one line
 * to standard output and flushed, and a copy goes to standard error.
 */
using System.Text.Json;

namespace LuaTester_VSCode_Extension_Server.Services
{
    public class JsonDataSender
    {
        private readonly JsonSerializerOptions _options;

        public JsonDataSender(JsonSerializerOptions options)
        {
            _options = options;
        }

        public void SendData(object data)
        {
            var serialized = JsonSerializer.Serialize(data, _options);
            Console.Error.WriteLine(serialized);

            Console.Out.WriteLine(serialized);
            Console.Out.Flush();
        }
        /// <summary>
        /// Returns null for the JSON literal null; malformed JSON throws.
        /// </summary>
        public T? Deserialize<T>(string line)
            => JsonSerializer.Deserialize<T>(line, _options);
    }
}
