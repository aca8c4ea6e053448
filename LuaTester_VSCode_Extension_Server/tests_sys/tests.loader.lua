-- Read by LuaFileProvider in a Lua state of its own: ProjectInfo's fields and the test list of a
-- tests script.

local function LoadScript(script)
    local env = setmetatable({}, { __index = _G })
    assert(load(script, "tests.lua", "t", env))()
    return env
end

local function IsTestName(name)
    return type(name) == "string" and name:sub(1, 4):lower() == "test"
end

local function SortedTestNames(t, valueType)
    local names = {}
    for name, value in pairs(t) do
        if IsTestName(name) and type(value) == valueType then
            names[#names + 1] = name
        end
    end
    table.sort(names)
    return names
end

function GetProjectInfoField(script, name)
    local info = LoadScript(script).ProjectInfo
    local value = type(info) == "table" and info[name]
    return value and tostring(value) or ""
end

-- LuaUnit's discovery: a global table named test... is a group of its test... functions; global
-- test... functions make the group NoGroupTests.
function GetTests(script)
    local env, groups = LoadScript(script), {}
    for _, name in ipairs(SortedTestNames(env, "table")) do
        groups[#groups + 1] = { name = name, cases = SortedTestNames(env[name], "function") }
    end
    local bare = SortedTestNames(env, "function")
    if #bare > 0 then
        groups[#groups + 1] = { name = "NoGroupTests", cases = bare }
    end
    return groups
end
