/*
 * Drives the built server through the Server helper the way the editor extension does. Each test
 * writes a project folder, sends JSON requests and checks the replies, the case map from Cases and
 * the progress lines that Ran gathers. The Tests script runs under the PtusaTable provider.
 * PtusaTests runs against the ptusa stub, both launched per case and started on its own as a PLC
 * server would be. The last test uses the ModBus helpers directly rather than the server.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using LuaTestsEngine.Services;

namespace LuaTester.Tests;

/// <summary>
/// One test a job of ../shared/JOBS.md, through the built server as the editor extension uses it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// GetTestsFindsGroupsAndCasesAsLuaUnitDoes expects groups to be tables whose names start with
    /// test in any case, so TestValve and testlower count and Settings does not. Cases are their
    /// functions named the same way, so helper is skipped, and bare testBare lands in NoGroupTests.
    /// testOpen passes, testFails fails an assertion and testErrors raises an error.
    /// </summary>
    private const string Tests = """

        TestValve = {}

        function TestValve:testOpen()
            ExecuteCommand("V1.ST = 1")
            UpdateStates()
            luaunit.assertEquals(V1.ST, 1)
        end

        function TestValve:testFails()
            luaunit.assertEquals(1, 2)
        end

        function TestValve:testErrors()
            error("boom")
        end

        function TestValve.helper() end

        testlower = { TESTUpper = function() end }
        Settings = { testNotAGroup = function() end }

        function testBare() end

        """;

    /// <summary>
    /// Reads a case's state string from the map built by Server.Cases, keyed "Group.case". A name
    /// that is not in the map throws KeyNotFoundException.
    /// </summary>
    private static string State(Dictionary<string, JsonElement> cases, string name) => cases[name].GetProperty("state").GetString()!;

    /// <summary>
    /// Returns the currentTestName of every line collected in server.Others so far, in arrival
    /// order. It then clears the list so the next call sees only the run that follows.
    /// </summary>
    private static List<string?> Ran(Server server)
    {
        var names = server.Others.Select(line => line.GetProperty("result").GetProperty("currentTestName").GetString()).ToList();
        server.Others.Clear();
        return names;
    }

    [Fact]
    public void NewProjectWritesProjectInfoAndRejectsBadArguments()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Run gives empty output when NewProject succeeds, so any printed line would mean a
        // failure.
        Assert.Equal("", Server.Run("NewProject", folder, "PtusaPLC", "Boiler"));
        var text = File.ReadAllText(Path.Combine(folder, "tests.lua"));
        Assert.Contains("ProjectName = \"Boiler\"", text);
        Assert.Contains("ServerProviderType = \"PtusaPLC\"", text);
        Assert.Contains("Port = 10000", text);

        // An unknown provider type and a blank project name must each give exactly one JSON line
        // with success false. Assert.Single fails if there are extra lines.
        foreach (var args in new[] { new[] { "NewProject", folder, "Unknown", "Boiler" }, ["NewProject", folder, "PtusaPLC", " "] })
        {
            var line = Assert.Single(Server.Run(args).Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.False(JsonDocument.Parse(line).RootElement.GetProperty("success").GetBoolean());
        }
    }

    [Fact]
    public void StartSaysReadyAndRejectsAFolderItCannotOpen()
    {
        var folder = Server.NewProject("PtusaTable", Tests);
        using (var server = new Server(folder))
        {
            Assert.True(server.Request("1", "getTests").GetProperty("success").GetBoolean());
            // getTests is answered first, so the server has replied once before its error stream
            // is checked for the Ready line.
            Assert.Equal("Ready", server.Errors.First());
        }

        var empty = Directory.CreateTempSubdirectory().FullName;
        var testsFile = Path.Combine(folder, "tests.lua");
        // Renaming the provider type in tests.lua to one the server does not know makes an
        // existing folder fail Start, just as a folder with no tests.lua does.
        File.WriteAllText(testsFile, File.ReadAllText(testsFile).Replace("\"PtusaTable\"", "\"Other\""));
        foreach (var project in new[] { empty, folder })
            Assert.False(JsonDocument.Parse(Server.Run("Start", project)).RootElement.GetProperty("success").GetBoolean());
    }

    [Fact]
    public void GetTestsFindsGroupsAndCasesAsLuaUnitDoes()
    {
        using var server = new Server(Server.NewProject("PtusaTable", Tests));
        var cases = server.Cases();
        // Cases come group by group, alphabetical within TestValve, with NoGroupTests last. Every
        // case starts active with state Default.
        Assert.Equal(["TestValve.testErrors", "TestValve.testFails", "TestValve.testOpen", "testlower.TESTUpper", "NoGroupTests.testBare"], cases.Keys);
        Assert.All(cases.Values, testCase =>
        {
            Assert.True(testCase.GetProperty("isActive").GetBoolean());
            Assert.Equal("Default", testCase.GetProperty("state").GetString());
        });
    }

    [Fact]
    public void GetProjectNameGivesProjectInfosName()
    {
        using var server = new Server(Server.NewProject("PtusaTable", Tests));
        // Demo is the project name that Server.NewProject writes.
        Assert.Equal("Demo", server.Request("1", "getProjectName").GetProperty("result").GetString());
    }

    [Fact]
    public void SetCaseIsActiveSwitchesACaseOrAWholeGroup()
    {
        using var server = new Server(Server.NewProject("PtusaTable", Tests));
        server.Request("1", "setCaseIsActive", new { caseName = "testFails", groupName = "TestValve", newState = false });
        // Only testFails is switched off. The three TestValve cases come in the order testErrors,
        // testFails, testOpen.
        Assert.Equal([true, false, true], server.Cases().Where(c => c.Key.StartsWith("TestValve.")).Select(c => c.Value.GetProperty("isActive").GetBoolean()));

        // An empty caseName applies newState to every case of the group.
        server.Request("2", "setCaseIsActive", new { caseName = "", groupName = "TestValve", newState = false });
        Assert.All(server.Cases().Where(c => c.Key.StartsWith("TestValve.")), c => Assert.False(c.Value.GetProperty("isActive").GetBoolean()));
    }

    [Fact]
    public void StartAllTestsReportsProgressAndEachCasesResult()
    {
        using var server = new Server(Server.NewProject("PtusaTable", Tests));
        // startAllTests answers only once the run is over, so Ran then holds one progress line per
        // case, in the discovery order.
        Assert.Equal("Testing end", server.Request("1", "startAllTests").GetProperty("result").GetString());
        Assert.Equal(["TestValve.testErrors", "TestValve.testFails", "TestValve.testOpen", "testlower.TESTUpper", "NoGroupTests.testBare"], Ran(server));

        var cases = server.Cases();
        // testErrors counts as Failed, like an assertion failure. errStr carries the raised or
        // assertion message, and traceback names tests.lua.
        Assert.Equal(["Failed", "Failed", "Passed", "Passed", "Passed"], cases.Values.Select(c => c.GetProperty("state").GetString()));
        Assert.Contains("boom", cases["TestValve.testErrors"].GetProperty("errStr").GetString());
        Assert.Contains("expected: 2, actual: 1", cases["TestValve.testFails"].GetProperty("errStr").GetString());
        Assert.Contains("tests.lua", cases["TestValve.testFails"].GetProperty("traceback").GetString());
    }

    [Fact]
    public void StartSelectedTestsRunsActiveCasesAGroupOrOneCase()
    {
        using var server = new Server(Server.NewProject("PtusaTable", Tests));
        server.Request("1", "setCaseIsActive", new { caseName = "testFails", groupName = "TestValve", newState = false });

        // With both names empty only active cases run, so testFails is skipped. A group name alone
        // runs every case of that group, inactive ones included. A group plus a test name runs
        // just that case.
        server.Request("2", "startSelectedTests", new { groupName = "", testName = "" });
        Assert.Equal(["TestValve.testErrors", "TestValve.testOpen", "testlower.TESTUpper", "NoGroupTests.testBare"], Ran(server));
        server.Request("3", "startSelectedTests", new { groupName = "TestValve", testName = "" });
        Assert.Equal(["TestValve.testErrors", "TestValve.testFails", "TestValve.testOpen"], Ran(server));
        server.Request("4", "startSelectedTests", new { groupName = "TestValve", testName = "testOpen" });
        Assert.Equal(["TestValve.testOpen"], Ran(server));

        // An unknown group or case is answered with an error naming it, and nothing runs.
        Assert.Contains("Nope", server.Request("5", "startSelectedTests", new { groupName = "Nope", testName = "" }).GetProperty("error").GetString());
        Assert.Contains("nope", server.Request("6", "startSelectedTests", new { groupName = "TestValve", testName = "nope" }).GetProperty("error").GetString());
        Assert.Empty(Ran(server));
    }

    [Fact]
    public void StopTestingEndsTheRunBeforeItsNextCase()
    {
        // Each case sleeps 1.5 s, which leaves time to stop the run while test1 is still going.
        using var server = new Server(Server.NewProject("PtusaTable", """

            TestSlow = {}
            function TestSlow:test1() Sleep(1500) end
            function TestSlow:test2() Sleep(1500) end
            """));
        // The run is started without waiting for its answer, and stopTesting goes out only after
        // the first testingSessionResult reply. test1 still finishes Passed, while test2 never
        // starts and stays Default.
        server.Send("1", "startAllTests");
        server.Reply("testingSessionResult");
        server.Request("2", "stopTesting");
        Assert.Equal("Testing end", server.Reply("1").GetProperty("result").GetString());

        var cases = server.Cases();
        Assert.Equal("Passed", State(cases, "TestSlow.test1"));
        Assert.Equal("Default", State(cases, "TestSlow.test2"));
    }

    [Fact]
    public void ChangeProviderTypeRewritesProjectInfoAndKeepsTheTests()
    {
        var folder = Server.NewProject("PtusaTable", Tests);
        using var server = new Server(folder);
        server.Request("1", "changeProviderType", new { newProviderType = "PtusaPLC" });

        var text = File.ReadAllText(Path.Combine(folder, "tests.lua"));
        // The new PtusaPLC block keeps ProjectName Demo and drops PtusaTable's fields. The
        // EndsWith check shows that everything after the table's closing brace is the original
        // script, unchanged.
        Assert.StartsWith("ProjectInfo = {\n    ProjectName = \"Demo\",\n    ServerProviderType = \"PtusaPLC\",\n    IP = \"\",", text);
        Assert.DoesNotContain("PtusaPath", text);
        Assert.EndsWith("}\n" + Tests, text);
        // A type with no template is answered with success false.
        Assert.False(server.Request("2", "changeProviderType", new { newProviderType = "Other" }).GetProperty("success").GetBoolean());
    }

    [Fact]
    public void ReloadKeepsIsActiveAndTurnsResultsIntoPrevStates()
    {
        var folder = Server.NewProject("PtusaTable", Tests);
        using var server = new Server(folder);
        server.Request("1", "startSelectedTests", new { groupName = "TestValve", testName = "" });
        server.Request("2", "setCaseIsActive", new { caseName = "testFails", groupName = "TestValve", newState = false });

        // The file changes without any request. The loop polls Cases up to 100 times, 100 ms
        // apart, until testNew appears, which shows the server reloads on its own.
        File.AppendAllText(Path.Combine(folder, "tests.lua"), "function TestValve:testNew() end\n");
        var cases = server.Cases();
        for (var wait = 0; wait < 100 && !cases.ContainsKey("TestValve.testNew"); wait++, Thread.Sleep(100))
            cases = server.Cases();
        Assert.Equal("Default", State(cases, "TestValve.testNew"));
        // In the earlier run testOpen passed and testFails failed, so the reload turns them into
        // PrevPassed and PrevFailed. testFails also keeps isActive false.
        Assert.Equal("PrevPassed", State(cases, "TestValve.testOpen"));
        Assert.Equal("PrevFailed", State(cases, "TestValve.testFails"));
        Assert.False(cases["TestValve.testFails"].GetProperty("isActive").GetBoolean());

        // A second reload through fileChanged leaves PrevPassed as it is, because only Passed and
        // Failed are shifted.
        Assert.True(server.Request("3", "fileChanged").GetProperty("success").GetBoolean());
        Assert.Equal("PrevPassed", State(server.Cases(), "TestValve.testOpen"));
    }

    /// <summary>
    /// test1Command expects V1 to read back as {ST = 1, M = 0} after its command. test2FreshServer
    /// passes only if its server starts again from ST = 0. test3Refused sends incomplete Lua, which
    /// the server answers with an error.
    /// </summary>
    private const string PtusaTests = """

        TestPtusa = {}

        function TestPtusa:test1Command()
            ExecuteCommand("V1.ST = 1")
            UpdateStates()
            luaunit.assertEquals(V1, {ST = 1, M = 0})
            luaunit.assertEquals(GetServerIP(), "127.0.0.1")
            luaunit.assertEquals(GetServerPort(), ProjectInfo.Port)
        end

        function TestPtusa:test2FreshServer()
            UpdateStates()
            luaunit.assertEquals(V1.ST, 0)
        end

        function TestPtusa:test3Refused()
            ExecuteCommand("V1.ST = ")
        end

        """;

    [Fact]
    public void PtusaTableLaunchesAFreshServerForEachCase()
    {
        using var server = new Server(Server.NewProject("PtusaTable", PtusaTests));
        server.Request("1", "startAllTests");

        var cases = server.Cases();
        // test3Refused fails with the Lua parser's message, passed back through the server's error
        // reply.
        Assert.Equal(["Passed", "Passed", "Failed"], cases.Values.Select(c => c.GetProperty("state").GetString()));
        Assert.Contains("unexpected symbol", cases["TestPtusa.test3Refused"].GetProperty("errStr").GetString());
    }

    [Fact]
    public void PtusaPLCReachesTheServerAtProjectInfosAddress()
    {
        // FreePort supplies the port written into ProjectInfo. The ptusa stub is started on that
        // port directly and polled for about 10 s at most until it accepts connections.
        var port = Server.FreePort();
        var folder = Server.NewProject("PtusaPLC", PtusaTests, port);
        using var ptusa = Process.Start(Path.Combine(Server.Bin, "ptusa"), [Path.Combine(folder, "main.plua"), port.ToString()]);
        try
        {
            for (var wait = 0; !TryConnect(port) && wait < 100; wait++)
                Thread.Sleep(100);
            using var server = new Server(folder);
            server.Request("1", "startSelectedTests", new { groupName = "TestPtusa", testName = "test1Command" });
            Assert.Equal("Passed", State(server.Cases(), "TestPtusa.test1Command"));
        }
        finally
        {
            // Kill runs even when an assertion fails, so the stub process does not outlive the
            // test.
            ptusa.Kill();
        }
    }

    private static bool TryConnect(int port)
    {
        try
        {
            new TcpClient("127.0.0.1", port).Dispose();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    [Fact]
    public void PtusaPLCWithNothingListeningAnswersAnError()
    {
        // No ptusa is started, so nothing listens at ProjectInfo's address and startAllTests is
        // answered with success false.
        using var server = new Server(Server.NewProject("PtusaPLC", PtusaTests));
        Assert.False(server.Request("1", "startAllTests").GetProperty("success").GetBoolean());
    }

    [Fact]
    public void ModBusValuesWrittenOnOneSideAreReadOnTheOther()
    {
        using var modBusServer = ModBusHelper.CreateServer(1);
        using var client = ModBusHelper.CreateClient("127.0.0.1", 502);

        // Values written through the client are read back from the server's store, and values set
        // on the server are read through the client. 40000 and 3_000_000_000 lie beyond the signed
        // 16-bit and 32-bit ranges.
        client.WriteFloat(1, 10, 12.5f);
        client.WriteUInt16(1, 12, 40000);
        client.WriteCoil(1, 7, true);
        modBusServer.SetUInt32(20, 3_000_000_000);
        modBusServer.SetCoil(8, true);

        Assert.Equal(12.5f, modBusServer.GetFloat(10));
        Assert.Equal(40000, modBusServer.GetUInt16(12));
        Assert.True(modBusServer.GetCoil(7));
        Assert.Equal(3_000_000_000u, client.ReadUInt32(1, 20));
        Assert.True(client.ReadCoil(1, 8));
        Assert.False(client.ReadCoil(1, 9));
        // A float read at the last register address must come back as ModBus exception 2, illegal
        // data address. This is the reply for a range that runs past the end of the table.
        Assert.Contains("exception 2", Assert.ThrowsAny<IOException>(() => client.ReadFloat(1, ushort.MaxValue)).Message);
    }
}
