-- LuaUnit as the global luaunit, from Debian's lua-unit package.
package.path = package.path .. ";/usr/share/lua/5.4/?.lua"
luaunit = require("luaunit")

-- An error raised by a host function such as ExecuteCommand is a .NET exception: the case's
-- message is that exception's own.
local adjustErrMsg = luaunit.adjust_err_msg_with_iter
luaunit.adjust_err_msg_with_iter = function(msg, iterMsg)
    if type(msg) == "userdata" then
        msg = (msg.InnerException or msg).Message
    end
    return adjustErrMsg(msg, iterMsg)
end
