using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Mock5.Tests
{
    /// <summary>
    /// Runs the built tester as a child process and reads what it prints. One class, since every
    /// case uses the same ports.
    /// </summary>
    public class TesterTests
    {
        /// <summary>
        /// The assemblies are looked up beside the test assembly, so the tester and BackEnd builds
        /// have to be copied into the test's output folder.
        /// </summary>
        static string Dll(string name) => Path.Combine(AppContext.BaseDirectory, name + ".dll");

        static Process Start(string name)
        {
            // The path is quoted so that a folder name with spaces stays one argument; redirecting
            // output requires UseShellExecute to be false.
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Dll(name) + "\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            return Process.Start(info);
        }

        static string RunTester()
        {
            using (Process tester = Start("Mock5"))
            {
                // Reading starts before the wait so a full output pipe cannot block the child
                // while WaitForExit waits on it.
                Task<string> output = tester.StandardOutput.ReadToEndAsync();
                // After 60 seconds the whole process tree is killed, and Result then returns
                // whatever was printed up to that point.
                if (!tester.WaitForExit(60000))
                    tester.Kill(true);
                return output.Result;
            }
        }

        /// <summary>
        /// For "a\r\nb\r\n", TrimEnd gives "a\r\nb", the split gives "a\r" and "b", and the last
        /// part is "b"; a trailing '\r' from Windows line ends is dropped.
        /// </summary>
        static string LastLine(string output) => output.TrimEnd().Split('\n')[^1].TrimEnd('\r');

        [Fact]
        public void TesterPassesAgainstFreshStandIn()
        {
            using (Process backEnd = Start("BackEnd"))
            {
                try
                {
                    // Polls every 100 ms until the back end accepts a TCP connection; if the child
                    // has already exited, the assertion fails the test instead of polling again.
                    while (true)
                    {
                        try { new TcpClient("127.0.0.1", 8080).Dispose(); break; }
                        catch (SocketException) { Assert.False(backEnd.HasExited); Thread.Sleep(100); }
                    }
                    string output = RunTester();
                    Assert.Equal("테스트에 성공했습니다!", LastLine(output));
                    Assert.DoesNotContain("테스트 실패", output);
                }
                finally
                {
                    backEnd.Kill(true);
                }
            }
        }

        /// <summary>
        /// Closing the response sends the body with the default 200 status.
        /// </summary>
        static async Task Reply(HttpListenerContext context, string body)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
            context.Response.Close();
        }

        /// <summary>
        /// A back end of the test's own answers workflow1 as the case says; "none" runs no back end.
        /// </summary>
        [Theory]
        [InlineData("none", "테스트 실패! : 요청 : workflow1 \tConnection refused")]
        [InlineData("other reply", "테스트 실패! : 응답 Result 값이 일치하지 않습니다")]
        [InlineData("wrong query", "id에 대한 쿼리 값이 일치하지 않습니다 : 100b, 100a이어야 합니다")]
        [InlineData("create twice", "Microservice 호출 횟수를 초과했습니다, 호출 횟수 : 2, 최대 호출 횟수 : 1")]
        [InlineData("slow reply", "요구되는 응답시간 : 즉시 응답")]
        [InlineData("call that fails, then another", "요청을 처리하지 못했습니다 : http://127.0.0.1:8011/create?100a",
            "호출 횟수 : 2, 최대 호출 횟수 : 1")]
        public void TesterReportsFault(string backEndCase, params string[] messages)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8080/");
            // In the "none" case nothing listens on 8080, so the tester's first request is
            // refused.
            if (backEndCase != "none")
            {
                listener.Start();
                // Only one request is taken, and the continuation is not awaited, so the tester
                // starts at once while the continuation runs alongside it.
                listener.GetContextAsync().ContinueWith(async got =>
                {
                    HttpListenerContext context = got.Result;
                    using (HttpClient client = new HttpClient())
                    {
                        switch (backEndCase)
                        {
                            case "other reply":
                                await Reply(context, "{\"id\": \"100a\", \"total\": \"2\"}");
                                break;
                            case "wrong query":
                                // Sends id 100b where the expected message names 100a; the
                                // tester's request to 8080 gets no reply in this case.
                                await client.GetStringAsync("http://127.0.0.1:8011/create?id=100b");
                                break;
                            // Two create calls, where the expected message allows at most one.
                            case "create twice":
                                await client.GetStringAsync("http://127.0.0.1:8011/create?id=100a");
                                await client.GetStringAsync("http://127.0.0.1:8011/create?id=100a");
                                break;
                            case "slow reply":
                                // The 1.5 s delay comes before the reply, which the case expects
                                // to be reported as a response-time failure.
                                await Task.Delay(1500);
                                await Reply(context, "{\"id\": \"100a\", \"total\": \"1\"}");
                                break;
                            case "call that fails, then another":
                                // The query "100a" has no key=value form. GetAsync does not throw
                                // on an error status, so the second call still goes out and the
                                // call count reaches two.
                                await client.GetAsync("http://127.0.0.1:8011/create?100a");
                                await client.GetStringAsync("http://127.0.0.1:8011/create?id=100a");
                                break;
                        }
                    }
                });
            }
            try
            {
                string output = RunTester();
                foreach (string message in messages)
                    Assert.True(output.Contains(message), output);
                Assert.DoesNotContain("테스트에 성공했습니다!", output);
            }
            finally
            {
                // The listener is only started when the case is not "none"; stopping it frees 8080
                // for the next case.
                if (listener.IsListening)
                    listener.Stop();
            }
        }
    }
}
