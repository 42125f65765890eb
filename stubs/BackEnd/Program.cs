// Stand-in for the back end under test, which is another program and can't be had here. It serves
// only workflow1 and workflow3 on http://127.0.0.1:8080/, calling the tester's mock microservices
// and building each reply from their replies.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace BackEnd
{
    class Program
    {
        // The mediaid that addmedia returned last, kept from request to request.
        static string mediaid = "media001";

        // GET http://127.0.0.1:PORT/API?QUERY, with a new client per call, and the reply as JSON.
        static async Task<JObject> Call(int port, string api, params string[] keysAndValues)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(String.Empty);
            for (int i = 0; i < keysAndValues.Length; i += 2)
                query.Add(keysAndValues[i], keysAndValues[i + 1]);
            string uri = String.Format("http://127.0.0.1:{0}/{1}", port, api);
            if (query.Count > 0)
                uri += "?" + query.ToString();

            using (HttpClient client = new HttpClient())
                return JObject.Parse(await client.GetStringAsync(uri));
        }

        static JObject Workflow1()
        {
            JObject create = Call(8011, "create", "id", "100a").Result;
            Call(8012, "add", "id", "100a", "key", (string)create["key"], "data", "data0001").Wait();
            JObject fetch = Call(8013, "fetch").Result;

            JObject reply = new JObject();
            reply["id"] = "100a";
            reply["total"] = fetch["total"];
            return reply;
        }

        static JObject Workflow3()
        {
            string queueid = (string)Call(9010, "create", "queuesize", "10").Result["queueid"];
            JObject reply = new JObject();
            reply["queueid"] = queueid;

            for (int round = 0; round < 3; round++)
            {
                string data = (string)Call(9011, "getdata", "id", "100a").Result["data"];
                Task<JObject> adddata = Call(9012, "adddata", "queueid", queueid, "data", data);
                Task<JObject> addmedia = Call(9013, "addmedia", "queueid", queueid, "mediaid", mediaid);
                Task.WaitAll(adddata, addmedia);

                mediaid = (string)addmedia.Result["mediaid"];
                reply["queuetotal"] = addmedia.Result["queuetotal"];
                reply["result"] = adddata.Result["result"];

                if ((string)adddata.Result["result"] != "ok")
                {
                    JObject error = Call(9014, "error", "queueid", queueid,
                        "errorcode", (string)adddata.Result["errorcode"],
                        "queuetotal", (string)reply["queuetotal"]).Result;
                    reply["result"] = error["result"];
                    break;
                }
            }
            return reply;
        }

        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8080/");
            listener.Start();

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                string path = context.Request.Url.AbsolutePath;
                Console.WriteLine(context.Request.Url);
                try
                {
                    JObject reply = path == "/workflow1" ? Workflow1() : path == "/workflow3" ? Workflow3() : null;
                    if (reply == null)
                        response.StatusCode = 404;
                    else
                    {
                        byte[] buffer = Encoding.UTF8.GetBytes(reply.ToString());
                        response.OutputStream.Write(buffer, 0, buffer.Length);
                    }
                }
                catch (Exception e)
                {
                    // A mock that failed or went away: the call is answered as a server error.
                    Console.WriteLine(e.Message);
                    response.StatusCode = 500;
                }
                response.Close();
            }
        }
    }
}
