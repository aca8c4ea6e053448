-- The engine's part: loads the tests into this Lua state and runs one case at a time with LuaUnit.

function SetTestScript(script)
    assert(load(script, "tests.lua", "t"))()
end

-- name is Group.testCase, or the bare name of a global test function. LuaUnit's own output is off,
-- since standard output carries only JSON.
function StartOneTest(name)
    local runner = luaunit.LuaUnit.new()
    runner:runSuite("--output", "nil", name)
    local node = runner.result.allTests[1]
    return {
        status = node.status,
        msg = node.msg and tostring(node.msg),
        stackTrace = node.stackTrace,
        duration = node.duration,
    }
end
