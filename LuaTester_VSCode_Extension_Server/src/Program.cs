/*
 * Runs a console server driven one JSON line at a time over standard input and output. Main parses
 * the arguments, then either writes a new tests file from a provider template or, for Start,
 * builds a CommandProcesser and reads requests until input ends, running each on its own task and
 * writing each JSON response to standard output. GetCommandProcesser reads the tests script's
 * ServerProviderType field to pick a project manager and provider factory, assembles the Lua
 * engine script from the system files, and watches the tests file so each write yields an
 * unrequested fileChanged response. HandleArgs must run first, since for Start it sets the working
 * directory the relative system-script paths depend on.
 */
using LuaTester_VSCode_Extension_Server.Helpers;
using LuaTester_VSCode_Extension_Server.Models;
using LuaTester_VSCode_Extension_Server.Services;
using LuaTestsEngine.Interfaces;
using LuaTestsEngine.Models;
using LuaTestsEngine.Services;
using LuaTestsInfrastructure.Models;
using LuaTestsInfrastructure.Services.Providers.ptusa;
using LuaTestsInfrastructure.Services.ProjectServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LuaTester_VSCode_Extension_Server
{

    /// <summary>
    /// Paths of the system Lua scripts, relative to the working directory that HandleArgs sets to
    /// the project directory for Start.
    /// </summary>
    public class SysTestsPath
    {
        public const string LOADER_FILE_PATH = "./tests_sys/tests.loader.lua";
        public const string ENGINE_FILE_PATH = "./tests_sys/tests.engine.lua";
        public const string LUAUNIT_FILE_PATH = "./tests_sys/tests.luaunit.lua";
        public const string MACROS_FILE_PATH = "./tests_sys/tests.macros.lua";
    }

    class Program
    {
        /// <summary>
        /// The static field keeps the watcher reachable after the task that creates it has
        /// finished.
        /// </summary>
        public static FileSystemWatcher _watcher;
        public static void Main(string[] args)
        {
            // Camel-case names and enums as strings apply both to parsing requests and to writing
            // responses, since one sender does both.
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Converters = { new JsonStringEnumConverter() },
            };
            var sender = new JsonDataSender(jsonOptions);

            try
            {
                var cmd = HandleArgs(args);
                // The ready notice goes to standard error, outside the JSON stream; it is written
                // before Start builds the processor, so setup errors can still follow it.
                SendError("Ready");

                // HandleArgs returns only these two commands and throws for anything else.
                switch (cmd.Command)
                {
                    case "Start":
                        Start(cmd, sender);
                        break;
                    case "NewProject":
                        CreateNewProject(cmd);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Parsing and setup failures reach the client as a Response with an empty Id and
                // Success false, after which Main returns.
                SendError(ex.Message, sender);
            }
        }
        /// <summary>
        /// Loops until the end of standard input; each request runs on its own task so a long test
        /// run does not block reading a later stopTesting.
        /// </summary>
        private static void Start(CmdLineArgs args, JsonDataSender sender)
        {
            // Building the processor loads the project and may throw, which ends Start before any
            // request is read.
            var cmdPrc = GetCommandProcesser(sender, args.FilePath);
            var requests = new List<Task>();

            while (true)
            {
                // ReadLine returns null at end of input, when the editor closes the pipe; Start
                // then ends once the requests already read are answered.
                var line = Console.In.ReadLine();
                if (line == null)
                {
                    Task.WaitAll(requests);
                    break;
                }

                // Blank lines are skipped after a short pause.
                if (string.IsNullOrEmpty(line))
                {
                    Thread.Sleep(50);
                    continue;
                }

                var request = sender.Deserialize<Request>(line);

                // Deserialize yields null for the JSON literal null; that is reported on standard
                // error only, so the client gets no response for it.
                if (request == null)
                {
                    SendError("Incorrect request");
                    continue;
                }

                // Each request runs on the thread pool without being awaited, so a stopTesting
                // line is handled while a run is still inside ProcessCommand; responses can
                // therefore arrive out of order and are matched by Id.
                requests.Add(Task.Run(() =>
                {
                    try
                    {
                        sender.SendData(cmdPrc.ProcessCommand(request));
                    }
                    catch (Exception ex)
                    {
                        // ProcessCommand catches its own failures, so what lands here is mostly
                        // from writing the response; cancellation is not reported, anything else
                        // becomes an error Response without an Id.
                        if (ex is not TaskCanceledException)
                            SendError(ex.Message, sender);
                    }
                }));
            }
        }
        /// <summary>
        /// Writes the template for the given provider type and project name to tests.lua in the
        /// given directory, replacing any existing file; the working directory is left unchanged.
        /// </summary>
        private static void CreateNewProject(CmdLineArgs args)
        {
            var pit = new ServersProvidersProjectInfoTemplates();
            var providerInfoTemplate = pit.GetServerProviderInfoTemplate(args.ProviderType, args.ProjectName);
            File.WriteAllText(args.FilePath, providerInfoTemplate);
        }
        /// <summary>
        /// Sends the failure as a JSON Response on standard output.
        /// </summary>
        private static void SendError(string message, JsonDataSender sender)     
        => sender.SendData(new Response { Success = false, Error = message });
        /// <summary>
        /// Writes plain text to standard error only, outside the JSON protocol.
        /// </summary>
        private static void SendError(string message)
            => Console.Error.WriteLine(message);

        /// <summary>
        /// Accepts exactly "Start dir" or "NewProject dir providerType projectName"; any other
        /// count or command throws. For example, ["Start", "/p"] gives FilePath "/p/tests.lua" and
        /// makes "/p" the working directory.
        /// </summary>
        private static CmdLineArgs HandleArgs(string[] args)
        {
            if (args.Length < 2)
                throw new Exception("Сервер не получил параметры командной строки");

            var res = new CmdLineArgs();

            if (args.Length == 2 && args[0] == "Start")
            {
                res.Command = args[0];

                res.FilePath = $@"{args[1]}/tests.lua";
                if (!File.Exists(res.FilePath))
                    throw new Exception("Директория не содержит файла тестов " + res.FilePath);

                // Changing directory here is what lets the relative SysTestsPath paths resolve
                // inside the project.
                Directory.SetCurrentDirectory(args[1]);
                return res;
            }
            else if (args.Length == 4 && args[0] == "NewProject")
            {
                res.Command = args[0];

                // Unlike Start, the file need not exist; it is the target CreateNewProject writes.
                res.FilePath = $@"{args[1]}/tests.lua";
                if (string.IsNullOrWhiteSpace(args[1]))
                    throw new Exception("Не передан путь при создании нового файла");

                res.ProviderType = args[2];
                if (string.IsNullOrWhiteSpace(res.ProviderType))
                    throw new Exception("Не передан тип провайдера при создании нового файла");

                res.ProjectName = args[3];
                if (string.IsNullOrWhiteSpace(res.ProjectName))
                    throw new Exception("Не передано название проекта при создании нового файла");
                
                return res;
            }
            else
                throw new Exception("Неверные параметры командной строки");

        }
        /// <summary>
        /// Builds the loader from the system loader script and the tests file path. It then chooses
        /// the project manager and provider factory from the script's ServerProviderType, where an
        /// unknown value throws, and wires the runner and processor.
        /// </summary>
        private static CommandProcesser GetCommandProcesser(JsonDataSender sender, string filePath)
        {
            var scriptTemplates = new ServersProvidersProjectInfoTemplates();


            var luaLoader = new LuaFileProvider(FileLoader.LoadText(SysTestsPath.LOADER_FILE_PATH), filePath, scriptTemplates);
            ProjectManager projectManager;
            IServerProviderFactory serverProviderFactory;

            // For example, a tests script whose ServerProviderType field is "PtusaPLC" selects the
            // PLC manager, which is also passed to its factory.
            var providerType = luaLoader.GetProjectInfoField(luaLoader.GetTestsScript(), "ServerProviderType");
            switch (providerType)
            {
                case "PtusaTable":
                    var ptusaManager = new PtusaTableProjectManager(luaLoader);
                    projectManager = ptusaManager;

                    // UpdateTests runs in each branch before TestsScript is handed to the runner
                    // further down.
                    projectManager.UpdateTests();
                    serverProviderFactory = new PtusaTableServerProviderFactory(new PtusaTableServerLauncher(ptusaManager));
                    break;
                case "PtusaPLC":
                    var ptusaPLC = new PtusaPLCProjectManager(luaLoader);
                    projectManager = ptusaPLC;

                    projectManager.UpdateTests();
                    serverProviderFactory = new PtusaPLCServerProviderFactory(ptusaPLC);
                    break;
                default:
                    throw new ArgumentException("Передан неверный тип провайдера", providerType);
            }

            // The engine script is the engine, luaunit and macros files joined in that order with
            // no separator between them.
            var luaEngineFactory = new LuaEngineFactory(serverProviderFactory, new LuaContext
            {
                Script = FileLoader.LoadText(SysTestsPath.ENGINE_FILE_PATH)
                       + FileLoader.LoadText(SysTestsPath.LUAUNIT_FILE_PATH)
                       + FileLoader.LoadText(SysTestsPath.MACROS_FILE_PATH)
            });

            // The runner updates this one progress object in place and sends it before each test.
            var testingSession = new TestingSessionResult();
            var testRunner = new TestsRunner(luaEngineFactory, testingSession, sender);
            testRunner.SetTestScript(projectManager.TestsScript);

            var processor = new CommandProcesser(projectManager, testRunner);

            // The watcher is created on a background task, so this method returns the processor
            // without waiting for it.
            _ = Task.Run(() =>
            {
                // Only last-write changes to the tests file itself raise Changed, and one save may
                // raise it more than once, each causing a reload.
                _watcher = new FileSystemWatcher
                {
                    NotifyFilter = NotifyFilters.LastWrite,
                    Path = Path.GetDirectoryName(filePath)!,
                    Filter = Path.GetFileName(filePath),
                    EnableRaisingEvents = true
                };

                // Each change goes through the same processor as a fileChanged request, so the
                // reload takes the tests lock and cannot run in the middle of a test run.
                _watcher.Changed += (s, e) =>
                {
                    try
                    {
                        // The response goes out with Id "fileChanged" so the client can tell it
                        // from answers to its own requests.
                        sender.SendData(processor.ProcessCommand(new Request { Command = "fileChanged", Id = "fileChanged" }));
                    }
                    catch (Exception ex)
                    {
                        SendError(ex.Message, sender);
                    }
                };
            });

            return processor;
        }
    }
}
