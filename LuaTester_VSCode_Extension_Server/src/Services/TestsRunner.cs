/*
 * Runs groups of test cases one by one in a single Lua engine and copies each outcome back onto
 * the given case objects. Before each test it sends the progress object, reloads the engine, then
 * calls the test by its qualified name. Cancellation is checked before each test and ends the run
 * quietly. Any other failure is rethrown with its message prefixed.
 */
using LuaTester_VSCode_Extension_Server.Models;
using LuaTestsEngine.Models;
using LuaTestsEngine.Services;


namespace LuaTester_VSCode_Extension_Server.Services
{
    public class TestsRunner
    {
        private readonly LuaEngineFactory _luaEngineFactory;   
        private readonly TestingSessionResult _testingSession;

        private readonly JsonDataSender _dataSender;
        public TestsRunner(LuaEngineFactory luaEngineFactory, TestingSessionResult testingSession, JsonDataSender dataSender)
        {
            _luaEngineFactory = luaEngineFactory;
            _testingSession = testingSession;

            _dataSender = dataSender;
        }

        public void SetTestScript(string testScript) => _luaEngineFactory.TestsScript = testScript;

        public void StartTest(IEnumerable<TestCaseGroup> tests, CancellationToken cancellationToken = default)
        {
            // An empty selection sends no progress and leaves the counters untouched.
            if (!tests.Any())
                return;

            _testingSession.CurrentTestNumber = 1;
            try
            {
                // Counted up front: groups of 2 and 3 cases give TestsCount 5, and
                // CurrentTestNumber runs 1 to 5 in the messages.
                _testingSession.TestsCount = tests.SelectMany(g => g.TestCases).Count();
                using var luaEngine = _luaEngineFactory.GetEngine();

                foreach (var testGroup in tests)
                {
                    foreach (var test in testGroup.TestCases)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        _testingSession.CurrentTestName = test.GroupName + "." + test.Name;
                        _dataSender.SendData(new Response { Id = "testingSessionResult", Result = _testingSession });

                        // The engine is reloaded before each test rather than once per run.
                        _luaEngineFactory.ReloadLuaEngine(luaEngine);

                        var testCalledName = test.Name;
                        // Cases in the group named NoGroupTests are called by bare name, others as
                        // group and name: group "G", test "t" gives "G.t".
                        if (testGroup.GroupName != "NoGroupTests")
                        {
                            testCalledName = testGroup.GroupName + "." + test.Name;
                        }

                        var result = luaEngine.StartTest(testCalledName); 
                        SetTestResult(test, result);

                        _testingSession.CurrentTestNumber++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation ends the run silently, and cases not reached keep their earlier
                // results.
                if (ex is not OperationCanceledException)
                {
                    throw new Exception("Не удалось выполнить тестирование " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Copies only the outcome fields onto the project's case, leaving its name and active flag
        /// as they are.
        /// </summary>
        private void SetTestResult(TestCase source, TestCase result)
        {
            source.ErrStr = result.ErrStr;
            source.Duration = result.Duration;
            source.State = result.State;
            source.Traceback = result.Traceback;
        }
    }
}
