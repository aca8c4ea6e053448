/*
 * Executes one request command against the project manager and test runner and wraps the outcome
 * in a Response carrying the request's Id. Commands that read or change the test list or run tests
 * share one lock, so runs, reloads and active-flag changes happen one at a time; stopTesting,
 * getProjectName and changeProviderType skip it. Stopping works through a shared
 * CancellationTokenSource: a run takes a token from GetCancellationToken and stopTesting cancels
 * the source, which the runner checks before each test. Any exception becomes Success false with
 * its message, and an unknown command returns Success true with no result.
 */
using LuaTester_VSCode_Extension_Server.Models;
using LuaTestsEngine.Models;
using LuaTestsInfrastructure.Services.ProjectServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LuaTester_VSCode_Extension_Server.Services
{
    public class CommandProcesser
    {
        private readonly ProjectManager _projectManager;
        private readonly TestsRunner _testRunner;
        /// <summary>
        /// Shared by all runs and replaced once cancelled, so the next run gets a fresh token.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Serializes every command that reads or changes the test list or runs tests.
        /// </summary>
        private object _lockTests = new();

        public CommandProcesser(ProjectManager projectManager, TestsRunner testRunner)
        {
            _projectManager = projectManager;
            _testRunner = testRunner;
        }

        public Response ProcessCommand(Request request)
        {
            var response = new Response { Id = request.Id };

            try
            {
                switch (request.Command)
                {
                    case "getTests":
                        lock(_lockTests)
                        {
                            // The live list is returned and serialized after this method returns,
                            // outside the lock.
                            response.Result = _projectManager.Tests;
                        }                        
                        break;
                    case "startAllTests":
                        // The whole run holds the lock, so getTests, fileChanged and other runs
                        // wait until it ends, while stopTesting, which takes no lock, can still
                        // cancel it.
                        lock(_lockTests)
                        _testRunner.StartTest(_projectManager.Tests, GetCancellationToken());

                        // The same text is sent whether the run finished or was stopped, since the
                        // runner swallows cancellation.
                        response.Result = "Testing end";
                        break;
                    case "startSelectedTests":
                        lock (_lockTests)
                        {
                            // GetProperty throws when a field or the data is absent, which becomes
                            // an error response; a JSON null string becomes empty.
                            var groupName = request.Data.GetProperty("groupName").GetString() ?? "";
                            var testName = request.Data.GetProperty("testName").GetString() ?? "";

                            StartSelectedTests(groupName, testName);
                        }
                        response.Result = "Testing end";
                        break;
                    case "stopTesting":
                        // Takes no lock, so it can cancel a run that holds the lock.
                        StopTesting();
                        break;
                    case "setCaseIsActive":
                        lock (_lockTests)
                        {
                            var caseName = request.Data.GetProperty("caseName").GetString() ?? "";
                            var groupName = request.Data.GetProperty("groupName").GetString() ?? "";
                            // GetBoolean throws unless the value is JSON true or false.
                            var newState = request.Data.GetProperty("newState");

                            SetTestCaseIsActive(caseName, groupName, newState.GetBoolean());
                        }
                        break;
                    case "getProjectName":
                        response.Result = _projectManager.ProjectName;
                        break;
                    case "changeProviderType":
                        // Runs without the tests lock.
                        _projectManager.Loader.ChangeProviderType(request.Data.GetProperty("newProviderType").GetString() ?? "");
                        break;
                    case "fileChanged":
                        lock (_lockTests)
                        {
                            // Reload and script swap happen together under the lock, so the script
                            // cannot change partway through a run.
                            _projectManager.UpdateTests();
                            _testRunner.SetTestScript(_projectManager.TestsScript);
                        }
                        break;
                }
                response.Success = true;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Builds the groups to run from the two names. An empty groupName means every active case,
        /// an empty testName means the whole group, and both names mean that one case. A missing
        /// group or case throws.
        /// </summary>
        private void StartSelectedTests(string groupName, string testName)
        {
            var tests = new List<TestCaseGroup>();
            // For groups A {a1 active, a2 inactive} and B {b1 inactive}, this yields just A with
            // a1; B is dropped because none of its cases is active. The new groups copy only name
            // and cases.
            if (groupName == "") //получение всех активных тестов
                tests = _projectManager.Tests
                    .Select(group => new TestCaseGroup
                    {
                        TestCases = group.TestCases.Where(testCase => testCase.IsActive).ToList(),
                        GroupName = group.GroupName
                    })
                    .Where(group => group.TestCases.Any())
                    .ToList();
            else //получение только группы/теста
            {
                // Matching is exact and the first group with that name wins.
                var group = _projectManager.Tests.Where(g => g.GroupName == groupName).FirstOrDefault()
                    ?? throw new Exception("Не удалось найти группу с именем " + groupName);

                // The whole group runs, including its inactive cases; a single case is wrapped in
                // a new group holding the same case object, so results the runner writes reach the
                // project's list.
                if (testName == "") //передана только группа
                {
                    tests.Add(group);
                }
                else
                    tests.Add(
                        new TestCaseGroup
                        {
                            TestCases = [group.TestCases.Where(c => c.Name == testName).FirstOrDefault()
                                ?? throw new Exception("Не удалось найти тест с именем " + testName)],
                            GroupName = groupName,
                            IsAnyActive = group.IsAnyActive
                        });

            }

            // Called under the tests lock, so this run blocks other locked commands until it ends.
            _testRunner.StartTest(tests, GetCancellationToken());
        }
        private void StopTesting()
        {
            _cts?.Cancel();
        }

        /// <summary>
        /// Reuses the current source until it has been cancelled, then disposes it and creates a
        /// new one. A stop therefore affects only the current run, and a stop sent while idle does
        /// not cancel the next run.
        /// </summary>
        private CancellationToken GetCancellationToken()
        {
            if (_cts == null || _cts.IsCancellationRequested)
            {
                _cts?.Dispose();
                _cts = new CancellationTokenSource();
            }

            return _cts.Token;
        }
        /// <summary>
        /// An empty caseName sets the group's IsAnyActive flag instead of one case's IsActive.
        /// First throws when the group or case name is not found, which becomes an error response.
        /// </summary>
        private void SetTestCaseIsActive(string caseName, string groupName, bool newState)
        {
            if (caseName == "")
                _projectManager.Tests.Where(g => g.GroupName == groupName).First().IsAnyActive = newState;
            else
                _projectManager.Tests.Where(g => g.GroupName == groupName).First()
                    .TestCases.Where(c => c.Name == caseName).First().IsActive = newState;
        }
    }
}
