// Part of the stand-in exam server (it stands in for the real exam server, which cannot be had here):
// the console program: options, then operator commands read from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SharedNetExam.WCF;

namespace NetExamServer
{
    public static class Program
    {
        private static readonly string Usage =
            "usage: NetExamServer.exe [--port N] [--workplaces 1-5|1,2,3] [--dbpassword X]\n" +
            "  defaults: --port " + ExamServer.DefaultPort + " --workplaces 1-10 --dbpassword " + ExamServer.DefaultDbPassword;

        private const string Help =
            "commands, one a line (<wp> is a workplace number):\n" +
            "  student <wp> <name> [category] [minutes] [errors]  assign a student (defaults B 20 2; minutes 0 = no time limit)\n" +
            "  close <wp>                close the client program\n" +
            "  switchoff <wp>            switch the PC off\n" +
            "  interrupt <wp> [force]    interrupt the exam\n" +
            "  finish <wp>               finish the session\n" +
            "  time <wp> <minutes>       set the time left\n" +
            "  show [wp]                 what the workplaces sent\n" +
            "  help                      this text\n" +
            "  quit                      stop the server\n" +
            "When standard input ends (e.g. started with </dev/null) the server keeps serving until killed.";

        public static int Main(string[] args)
        {
            int port = ExamServer.DefaultPort;
            var workplaces = ParseWorkplaces("1-10");
            var password = ExamServer.DefaultDbPassword;
            try
            {
                for (var i = 0; i < args.Length; i++)
                {
                    var option = args[i];
                    if (option == "--help" || option == "-h")
                    {
                        Console.WriteLine(Usage);
                        Console.WriteLine(Help);
                        return 0;
                    }
                    if (i + 1 >= args.Length)
                        throw new ArgumentException($"{option} needs a value, or is unknown");
                    var value = args[++i];
                    switch (option)
                    {
                        case "--port": port = Number(value); break;
                        case "--workplaces": workplaces = ParseWorkplaces(value); break;
                        case "--dbpassword": password = value; break;
                        default: throw new ArgumentException($"unknown option {option}");
                    }
                }
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            using (var server = new ExamServer(port, workplaces, password) { Log = Console.WriteLine })
            {
                server.Start();
                Console.WriteLine($"Exam server listening on {server.Address}, workplaces {string.Join(",", server.Workplaces)}");
                Console.WriteLine("Type help for the commands.");

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                        continue;
                    if (words[0] == "quit")
                        return 0;
                    try
                    {
                        if (!Run(server, words))
                            Console.WriteLine(Help);
                    }
                    catch (ArgumentException e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
                Console.WriteLine("Standard input ended; serving until killed.");
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
        }

        /// <summary>Runs one command; false when it is unknown or malformed.</summary>
        private static bool Run(ExamServer server, string[] words)
        {
            int Arg(int index) => Number(words[index]);
            var count = words.Length;
            switch (words[0])
            {
                case "student" when count >= 3 && count <= 6:
                    var minutes = count > 4 ? Arg(4) : 20;
                    server.AssignStudent(Arg(1), new ClientInfo
                    {
                        Name = words[2],
                        CategoryName = count > 3 ? words[3] : "B",
                        InspectorName = "Inspector Smith",
                        TestTypeName = "Theory",
                        TestProcedure = ETestProcedures.Old,
                        IsLimitedTime = minutes > 0,
                        TimeOut = TimeSpan.FromMinutes(minutes),
                        ErrorCount = count > 5 ? Arg(5) : 2,
                        AllowAnswerAllQuestion = false,
                        IsCanNewTicket = true,
                        ShowErrors = true
                    });
                    break;
                case "close" when count == 2: server.CloseApp(Arg(1)); break;
                case "switchoff" when count == 2: server.SwitchPCOff(Arg(1)); break;
                case "interrupt" when count == 2 || count == 3 && words[2] == "force":
                    server.InterruptExam(Arg(1), force: count == 3);
                    break;
                case "finish" when count == 2: server.FinishSession(Arg(1)); break;
                case "time" when count == 3: server.UpdateTimer(Arg(1), TimeSpan.FromMinutes(Arg(2))); break;
                case "show" when count <= 2:
                    foreach (var number in count == 2 ? new[] { Arg(1) } : server.Workplaces.ToArray())
                        Show(server.Record(number));
                    return true;
                default:
                    return false;
            }
            Console.WriteLine("queued");
            return true;
        }

        private static void Show(WorkplaceRecord r)
        {
            Console.WriteLine($"workplace {r.Number}: " + (r.PcId == null ? "not registered" : $"registered by PC {r.PcId}"));
            if (r.Student != null)
                Console.WriteLine($"  student: {r.Student.Name} ({r.Student.CategoryName})");
            if (r.Statuses.Any())
                Console.WriteLine($"  statuses: {string.Join(", ", r.Statuses)}");
            foreach (var answer in r.Answers)
                Console.WriteLine($"  answer: {answer}");
            foreach (var info in r.Confirmations)
                Console.WriteLine($"  confirmation: {info.Name} {(info.IsOk ? "confirmed" : "not confirmed")}");
            foreach (var blocks in r.BonusBlocks)
                Console.WriteLine($"  bonus blocks: {string.Join(", ", blocks)}");
            foreach (var viewed in r.ViewedQuestions)
                Console.WriteLine($"  viewed: {viewed}");
            if (r.ReregisterRequests > 0 || r.TimerResets > 0)
                Console.WriteLine($"  new ticket requests: {r.ReregisterRequests}, timer resets: {r.TimerResets}");
        }

        private static int Number(string text) =>
            int.TryParse(text, out var n) ? n : throw new ArgumentException($"'{text}' is not a number");

        /// <summary>"1-5", "1,2,3" or a mix such as "1-3,7".</summary>
        private static List<int> ParseWorkplaces(string text)
        {
            var numbers = new List<int>();
            foreach (var part in text.Split(','))
            {
                var range = part.Split('-');
                if (range.Length == 1)
                    numbers.Add(Number(range[0]));
                else if (range.Length == 2 && Number(range[0]) <= Number(range[1]))
                    numbers.AddRange(Enumerable.Range(Number(range[0]), Number(range[1]) - Number(range[0]) + 1));
                else
                    throw new ArgumentException($"'{part}' is not a workplace range");
            }
            return numbers;
        }
    }
}
