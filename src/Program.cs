using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static System.Environment;

namespace Mock5
{
    class Program
    {
        public const double DEFAULT_TIMEOUT = 0.2;  // 0.2초
        /// <summary>
        /// Shared generator used by RandomString.
        /// </summary>
        static Random random = new Random();

        // 동기 HTTP 요청
        static JObject HttpGetSync(string uri, double timeout = DEFAULT_TIMEOUT)
        {
            // A new client per call, with Timeout set before sending, bounds the whole request to
            // the given number of seconds.
            HttpClient client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(timeout);
            string responseStr = "";

            Stopwatch sw = new Stopwatch(); 

            try
            {
                sw.Start();
                // Blocking on .Result wraps failures in AggregateException, which is why the
                // handlers below inspect InnerException.
                HttpResponseMessage response = client.GetAsync(String.Format("http://127.0.0.1:8080/{0}", uri)).Result;
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Any status other than 200 ends the run here, before the body is read.
                    Exit(String.Format("요청 : {0} \t서버가 오류 코드를 응답했습니다. 응답 코드 : {1} ({2})", uri, (int)response.StatusCode, response.StatusCode));
                }

                responseStr = response.Content.ReadAsStringAsync().Result;
                // Bodies of three characters or fewer count as no response and give null; for
                // example "{}" has 2 characters, and CheckResultJson then fails on the null.
                if (responseStr.Length > 3)
                {
                    JObject ret = JObject.Parse(responseStr);
                    // Replies slower than 800 ms also log the elapsed time; the timeout itself is
                    // enforced by HttpClient. The Replace calls fold the indented JSON onto one
                    // log line.
                    if (sw.ElapsedMilliseconds > 800)
                        Console.WriteLine(String.Format("요청 : {0}\t 응답 : {1}, 응답 소요시간 : {2} 밀리초", uri, ret.ToString().Replace("\r\n", "").Replace("  ", ""), sw.ElapsedMilliseconds));
                    else
                        Console.WriteLine(String.Format("요청 : {0}\t 응답 : {1}", uri, ret.ToString().Replace("\r\n", "").Replace("  ", "")));
                    client.Dispose();
                    return ret;
                }
                else
                {
                    if (sw.ElapsedMilliseconds > 800)
                        Console.WriteLine(String.Format("요청 : {0}\t 응답 : 없음, 응답 소요시간 : {1} 밀리초", uri, sw.ElapsedMilliseconds));
                    else
                        Console.WriteLine(String.Format("요청 : {0}\t 응답 : 없음", uri));
                    client.Dispose();
                    return null;
                }

            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                Exit("서버가 응답하지 않거나 응답이 느립니다.");
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                Exit(String.Format("요청 : {0} \t정상적인 JSON 형식이 아닙니다. Response : {1}", uri, responseStr));
            }
            catch (System.AggregateException e)
            {
                if (e.InnerException is System.Threading.Tasks.TaskCanceledException)
                {
                    // Only timeouts above one second are quoted in seconds; workflow1 passes 1, so
                    // 1 > 1 is false and its message asks for an immediate reply.
                    if (timeout > 1)
                    {
                        Exit(String.Format("요청 : {0} \t서버가 응답하지 않거나 응답이 느립니다. 요구되는 응답시간 : {1} 초 이내", uri, timeout));
                    }
                    else
                        Exit(String.Format("요청 : {0} \t서버가 응답하지 않거나 응답이 느립니다. 요구되는 응답시간 : 즉시 응답", uri));
                }
                else if (e.InnerException is Newtonsoft.Json.JsonReaderException)
                {
                    Exit(String.Format("요청 : {0} \t정상적인 JSON 형식이 아닙니다. Response : {1}", uri, responseStr));
                }
                else
                {
                    Exit(String.Format("요청 : {0} \t{1}", uri, e.InnerException.Message));
                }
            }
            catch (Exception e)
            {
                Exit(String.Format("요청 : {0} \t{1}", uri, e.Message));
            }
            // Each catch calls Exit, whose Environment.Exit ends the process, so this return only
            // gives C# a value on every path.
            return null;
        }

        

        static void CheckResultJson(JObject expected, JObject result)
        {
            // A null result from an empty reply never equals the expected object, so it fails here
            // as well.
            if (!JToken.DeepEquals(expected, result))
            {
                Exit(String.Format("응답 Result 값이 일치하지 않습니다. Expected Result : {0}, but Yours : {1}", expected, result));
            }
        }

        /// <summary>
        /// Prints the failure with a fixed prefix and exits with code 0.
        /// </summary>
        static void Exit(string message)
        {
            Console.WriteLine("테스트 실패! : " + message);
            Environment.Exit(0);
        }

        static void Main(string[] args)
        {
            Console.WriteLine("테스트를 시작합니다.");

            
            // A fresh key per run: create answers with it and add accepts only that key, so the
            // server must pass on what create returned.
            string randomKey = RandomString(8);
            Microservice microapi1 = new Microservice("create", 8011);
            microapi1.input.Add("id", "100a");
            microapi1.output.Add("key", randomKey);
            microapi1.Start();

            Microservice microapi2 = new Microservice("add", 8012);
            microapi2.input.Add("id", "100a");
            microapi2.input.Add("key", randomKey);
            microapi2.input.Add("data", "data0001");
            microapi2.Start();

            // fetch has no expected input, and the counts must match, so any query parameter sent
            // to it ends the run.
            Microservice microapi3 = new Microservice("fetch", 8013);
            microapi3.output.Add("total", "1");
            microapi3.Start();

            Console.WriteLine("workflow1을 테스트합니다.");
            Thread.Sleep(1000);
            // One-second timeout; the expected result holds the id sent to create and add and the
            // total that fetch answers.
            JObject result = HttpGetSync("workflow1", 1);
            JObject expected = new JObject();
            expected["id"] = "100a";
            expected["total"] = "1";
            CheckResultJson(expected, result);


            // 병렬 케이스
            Console.WriteLine("----------------------------------------------------------------------");
            {
                // Case 1. AddData, AddMedia 실패
                {
                    randomKey = RandomString(8);
                    // Case 1 mocks keep the default count of 1, so each may be called once.
                    Microservice microapi1_1 = new Microservice("create", 9010);
                    microapi1_1.input.Add("queuesize", 10);
                    microapi1_1.output.Add("queueid", "q001");
                    microapi1_1.output.Add("key", randomKey);
                    microapi1_1.Start();

                    Microservice microapi1_2 = new Microservice("getdata", 9011);
                    microapi1_2.input.Add("id", "100a");
                    microapi1_2.output.Add("data", "data for parallel");
                    microapi1_2.Start();

                    Microservice microapi1_3 = new Microservice("adddata", 9012);
                    microapi1_3.input.Add("queueid", "q001");
                    microapi1_3.input.Add("data", "data for parallel");
                    microapi1_3.output.Add("result", "fail");
                    microapi1_3.output.Add("errorcode", "err00a8");
                    microapi1_3.Delay = 1000; // 1초 딜레이
                    microapi1_3.Start();

                    Microservice microapi1_4 = new Microservice("addmedia", 9013);
                    microapi1_4.input.Add("queueid", "q001");
                    microapi1_4.input.Add("mediaid", "media001");
                    microapi1_4.output.Add("queuetotal", "1");
                    microapi1_4.output.Add("mediaid", "media002");
                    microapi1_4.Delay = 1500; // 1.5초 딜레이
                    microapi1_4.Start();

                    // 에러 시
                    Microservice microapi1_5 = new Microservice("error", 9014);
                    // error accepts only the errorcode adddata answers and the queuetotal addmedia
                    // answers, so both replies must reach it.
                    microapi1_5.input.Add("queueid", "q001");
                    microapi1_5.input.Add("errorcode", "err00a8");
                    microapi1_5.input.Add("queuetotal", "1");
                    microapi1_5.output.Add("result", "error reported");
                    microapi1_5.Start();

                    // 실행
                    Console.WriteLine("workflow3의 실패 케이스를 테스트합니다.");
                    Thread.Sleep(1000);
                    // The adddata and addmedia delays total 2.5 s, over this 2 s timeout, so the
                    // call can pass only if the server waits on both mocks at overlapping times.
                    result = HttpGetSync("workflow3", 2);
                    expected = new JObject();
                    expected["queueid"] = "q001";
                    expected["queuetotal"] = "1";
                    expected["result"] = "error reported";
                    CheckResultJson(expected, result);

                    // 멈추기
                    microapi1_1.Stop();
                    microapi1_2.Stop();
                    microapi1_3.Stop();
                    microapi1_4.Stop();
                    microapi1_5.Stop();
                }
                

                // Case 2. Success
                Console.WriteLine("----------------------------------------------------------------------");
                {
                    randomKey = RandomString(8);
                    // Counts differ per mock here: create once, getdata, adddata and addmedia up
                    // to three times each.
                    Microservice microapi2_1 = new Microservice("create", 9010, 1);
                    microapi2_1.input.Add("queuesize", 10);
                    microapi2_1.output.Add("queueid", "q002");
                    microapi2_1.output.Add("key", randomKey);
                    microapi2_1.Start();

                    Microservice microapi2_2 = new Microservice("getdata", 9011, 3);
                    microapi2_2.input.Add("id", "100a");
                    microapi2_2.output.Add("data", "data for parallel");
                    microapi2_2.Start();

                    Microservice microapi2_3 = new Microservice("adddata", 9012, 3);
                    microapi2_3.input.Add("queueid", "q002");
                    microapi2_3.input.Add("data", "data for parallel");
                    microapi2_3.output.Add("result", "ok");
                    microapi2_3.output.Add("errorcode", "none");
                    microapi2_3.Delay = 500; // 0.5초 딜레이
                    microapi2_3.Start();

                    Microservice microapi2_4 = new Microservice("addmedia", 9013, 3);
                    // Each addmedia call expects the mediaid the previous call returned: call 1
                    // sends media002 and gets media003, call 2 sends media003 and gets media004,
                    // call 3 sends media004 and gets queuetotal 3.
                    microapi2_4.AddInputIncrement(new Dictionary<string, object>()
                    {
                        { "queueid", "q002" },
                        { "mediaid", "media002" },
                    });
                    microapi2_4.AddInputIncrement(new Dictionary<string, object>()
                    {
                        { "queueid", "q002" },
                        { "mediaid", "media003" },
                    });
                    microapi2_4.AddInputIncrement(new Dictionary<string, object>()
                    {
                        { "queueid", "q002" },
                        { "mediaid", "media004" },
                    });
                    microapi2_4.AddOutIncrement(new Dictionary<string, object>()
                    {
                        { "queuetotal", "1" },
                        { "mediaid", "media003" },
                    });
                    microapi2_4.AddOutIncrement(new Dictionary<string, object>()
                    {
                        { "queuetotal", "2" },
                        { "mediaid", "media004" },
                    });
                    microapi2_4.AddOutIncrement(new Dictionary<string, object>()
                    {
                        { "queuetotal", "3" },
                        { "mediaid", "media005" },
                    });
                    // Its three calls are served one after another on the mock's single thread, so
                    // they alone take at least 2.7 s of the 3 s timeout.
                    microapi2_4.Delay = 900; // 0.9초 딜레이
                    microapi2_4.Start();

                    // 에러 시
                    Microservice microapi2_5 = new Microservice("error", 9014, 0);
                    microapi2_5.input.Add("queueid", "q002");
                    microapi2_5.input.Add("errorcode", "err00a8");
                    microapi2_5.input.Add("queuetotal", "1");
                    microapi2_5.output.Add("result", "error reported");
                    microapi2_5.Start();

                    // 실행
                    Console.WriteLine("workflow3의 성공 케이스를 테스트합니다.");
                    Thread.Sleep(1000);
                    // The expected queuetotal 3 is the third addmedia output and result ok is
                    // adddata's answer.
                    result = HttpGetSync("workflow3", 3);
                    expected = new JObject();
                    expected["queueid"] = "q002";
                    expected["queuetotal"] = "3";
                    expected["result"] = "ok";
                    CheckResultJson(expected, result);
                }
            }
            

            Console.WriteLine("테스트에 성공했습니다!");
            // The listener threads are foreground threads still blocked in GetContext, including
            // the first three mocks that were never stopped, so the process is ended here rather
            // than by returning from Main.
            Environment.Exit(0);
        }

        /// <summary>
        /// Each of the length characters is drawn independently from chars, so RandomString(8)
        /// gives 8 characters.
        /// </summary>
        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijkslmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }
    }
}
