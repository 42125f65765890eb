using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mock5
{
    class Microservice
    {
        public static List<string> CallHistory = new List<string>();
        public string name;
        public int port;
        /// <summary>
        /// The most calls this mock accepts; a call that pushes call_count above it ends the
        /// process, so 0 lets no call through.
        /// </summary>
        public int count = 1;
        /// <summary>
        /// Expected query pairs and reply body, used for every call while inputlist and outputlist
        /// are empty; expected values are compared through ToString, so an int 10 must arrive as
        /// "10".
        /// </summary>
        public Dictionary<string, object> input = new Dictionary<string, object>();
        public Dictionary<string, object> output = new Dictionary<string, object>();
        /// <summary>
        /// Per-call variants: entry i serves call number i+1, so a list shorter than count makes
        /// the lookup throw, which the Start loop answers with a 500.
        /// </summary>
        public List<Dictionary<string, object>> inputlist = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> outputlist = new List<Dictionary<string, object>>();
        private HttpListener listener = null;

        /// <summary>
        /// Counts calls that carry the right API name, raised before any other check.
        /// </summary>
        public int call_count = 0;        
        /// <summary>
        /// Milliseconds slept before replying, on the single serving thread, so later calls to the
        /// same mock queue behind it.
        /// </summary>
        public int Delay = 0;

        public Microservice(string name, int port, int count = 1)
        {
            this.name = name;
            this.port = port;
            this.count = count;
        }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();

            // GetContext blocks until the next request, so calls are handled strictly one after
            // another.
            Thread thread = new Thread(() => {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = listener.GetContext();                        
                        try
                        {
                            HandleRequest(c);
                        }
                        catch (Exception e)
                        {
                            // A fault in one call is printed and that call is answered as a
                            // server error; the loop goes on serving the calls after it.
                            Console.WriteLine("요청을 처리하지 못했습니다 : " + c.Request.Url + ", " + e.Message);
                            c.Response.StatusCode = 500;
                            c.Response.Close();
                        }
                    }
                }
                catch
                {
                    // Stop makes the blocked GetContext throw, which lands here and ends the
                    // thread.
                    return;
                }
            });
            thread.Start();
        }

        public void Stop()
        {
            // Needs Start to have run first, because listener stays null until then.
            listener.Stop();
        }

        private void HandleRequest(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;            

            // Only the first path segment is compared, in lower case; for example "/Create/x"
            // matches "create", and the root path "/" matches no API.
            string api = request.Url.Segments.Length > 1 ? (request.Url.Segments[1].TrimEnd('/')).ToLower() : "";
            NameValueCollection nameValueCollection = HttpUtility.ParseQueryString(request.Url.Query);
            Console.WriteLine(String.Format("[{0}] ", request.Url));
            
            // The lower-cased segment is compared with name as stored, so a name containing
            // capitals can never match.
            if (api == name)
            {
                this.call_count += 1;

                // With count 3 the fourth call makes call_count 4 and ends the process; with count
                // 0 even the first call does.
                if (call_count > count)
                {
                    WrongCallCount();
                }

                Dictionary<string, object> inputdata = input;

                if (inputlist.Count == 0)
                {
                    inputdata = input;
                }
                else
                {
                    // With a list present, call number n uses entry n-1 and the fixed input
                    // dictionary is ignored.
                    inputdata = inputlist[call_count-1];
                }

                // 쿼리 문자열이 일치하는 지
                if(nameValueCollection.Count != inputdata.Count)
                    WrongQuery(request.Url.OriginalString, inputdata);
                else
                {     
                    
                    // Equal counts plus every received key found with an equal, case-sensitive
                    // value means a match; a repeated key such as a=1&a=2 counts once and reads as
                    // "1,2".
                    foreach(string key in nameValueCollection)
                    {
                        if(!inputdata.ContainsKey(key))
                        {
                            WrongQuery(request.Url.OriginalString, inputdata);
                        }
                        else if (inputdata[key].ToString() != nameValueCollection[key])
                        {
                            WrongQueryValue(key, nameValueCollection[key], inputdata[key].ToString());
                        }
                    }
                }

                // The sleep comes after the checks, so a wrong call ends the process at once and
                // only valid calls are slowed.
                Thread.Sleep(Delay);
                Response(context.Response);
            }
            else
            {
                WrongApi(request.Url.OriginalString, name);
            }
            
        }

        private void Response(HttpListenerResponse response)
        {
            Dictionary<string, object> outputdata;

            if (outputlist.Count == 0)
            {
                outputdata = output;
            }
            else
            {
                outputdata = outputlist[call_count-1];
            }            

            // The same call number that chose the input picks the output, and its keys become JSON
            // property names.
            JObject jObject = JObject.FromObject(outputdata);
            Console.WriteLine(String.Format("{0}",jObject.ToString()));
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(jObject.ToString());
            response.OutputStream.Write(buffer, 0, buffer.Length);
            response.StatusCode = 200;
            response.Close();
        }

        /// <summary>
        /// Each added entry serves the next call number in order, starting with call 1.
        /// </summary>
        public void AddOutIncrement(Dictionary<string, object> outputdata)
        {
            outputlist.Add(outputdata);
        }
        public void AddInputIncrement(Dictionary<string, object> inputdata)
        {
            inputlist.Add(inputdata);
        }

        /// <summary>
        /// Every Wrong method prints the mismatch and ends the whole process from the serving
        /// thread, with the same exit code 0 a passing run uses.
        /// </summary>
        private void WrongApi(string wrong, string api)
        {
            Console.WriteLine("API가 올바르지 않습니다 : " + wrong + ", " + api + "이어야 합니다");
            Environment.Exit(0);
        }
        private void WrongQuery(string wrong, Dictionary<string, object> inputdata)
        {
            // ParseQueryString on an empty string yields a collection whose ToString renders
            // URL-encoded key=value pairs joined by &, used to show the expected query.
            NameValueCollection nameValueCollection = HttpUtility.ParseQueryString(String.Empty);
                   
            foreach (KeyValuePair<string, object> entry in inputdata)
            {
                Console.WriteLine(String.Format("{0} add {1}",entry.Key,entry.Value.ToString()));
                nameValueCollection.Add(entry.Key, entry.Value.ToString());
            }
            Console.WriteLine("Query String이 올바르지 않습니다 : " + wrong + ", " + nameValueCollection.ToString() + "이어야 합니다");
            Environment.Exit(0);
        }
        private void WrongCallCount()
        {
            Console.WriteLine("Microservice 호출 횟수를 초과했습니다, 호출 횟수 : " + call_count + ", 최대 호출 횟수 : " + count);
            Environment.Exit(0);
        }
        
        private void WrongQueryValue(string key, string wrong, string good)
        {
            Console.WriteLine(key+ "에 대한 쿼리 값이 일치하지 않습니다 : " + wrong + ", " + good + "이어야 합니다");
            Environment.Exit(0);
        }
    }
}
