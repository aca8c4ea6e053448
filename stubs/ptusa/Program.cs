// Stand-in for the ptusa control server: the real one is a host program that runs a controller
// project and commands machines, and it is not rebuilt here. `ptusa <project file> <port>` loads the
// project file (plain Lua defining device tables such as V1 = {ST = 0}) into a Lua state of its own
// and serves, on 127.0.0.1 at that port, one request a line until it is ended: "exec <command>" runs
// the command in that state and answers "ok" or "error <message>"; "states" answers one line of Lua
// source assigning each table the project defines with its number, string and boolean fields.
using NLua;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

var lua = new Lua();
lua.State.Encoding = Encoding.UTF8;
var globals = (LuaTable)lua["_G"];
var builtIn = globals.Keys.Cast<object>().ToHashSet();
lua.DoFile(args[0]);

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    _ = Task.Run(() => Serve(client));
}

void Serve(TcpClient client)
{
    using var reader = new StreamReader(client.GetStream());
    using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
    while (reader.ReadLine() is string request)
        lock (lua)
            writer.WriteLine(Answer(request));
}

string Answer(string request)
{
    if (request == "states")
        return string.Join(" ", globals.Keys.OfType<string>().Where(name => !builtIn.Contains(name) && globals[name] is LuaTable)
            .Order().Select(name => $"{name} = {{{Fields((LuaTable)globals[name])}}}"));
    if (!request.StartsWith("exec "))
        return "error unknown request " + request;
    try
    {
        lua.DoString(request["exec ".Length..]);
        return "ok";
    }
    catch (Exception ex)
    {
        return "error " + ex.Message.ReplaceLineEndings(" ");
    }
}

static string Fields(LuaTable table)
{
    var fields = new SortedDictionary<string, string>(StringComparer.Ordinal);
    foreach (KeyValuePair<object, object> field in table)
    {
        var literal = field.Value switch
        {
            bool value => value ? "true" : "false",
            string value => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"",
            long or double => ((IFormattable)field.Value).ToString(null, CultureInfo.InvariantCulture),
            _ => null,
        };
        if (field.Key is string name && literal != null)
            fields[name] = literal;
    }
    return string.Join(", ", fields.Select(field => $"{field.Key} = {field.Value}"));
}
