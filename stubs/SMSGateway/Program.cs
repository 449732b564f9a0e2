// Stand-in for the HTTP SMS gateway that SMSUtilities.InvokeSMSAlert sends to, since no real gateway
// can be had here. It takes the JSON POST of MakeWebRequestJSON and the query-string POST of
// MakeWebRequest, records each message that has a recipient on a line of its output (and of the
// file named as its second argument) and answers as a gateway would.
// Usage: mono SMSGateway.exe http://127.0.0.1:8085/ [record file]
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace SMSGateway
{
    class Program
    {
        static string recordFile;

        static void Main(string[] args)
        {
            recordFile = args.Length > 1 ? args[1] : null;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("SMS gateway stand-in listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string reply;
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    reply = (context.Request.ContentType ?? "").StartsWith("application/json")
                        ? TakeJson(JObject.Parse(body))
                        : TakeQuery(context.Request.QueryString["to"], context.Request.QueryString["message"]);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 400;
                    reply = "Bad request: " + ex.Message;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static string TakeQuery(string to, string message)
        {
            if (string.IsNullOrEmpty(to))
                return "Refused: no recipient given";
            Record(to + "\t" + message);
            return "MessageSent to " + to + " (" + (message ?? "").Length + " characters)";
        }

        static string TakeJson(JObject request)
        {
            string apikey = (string)request["apikey"], senderid = (string)request["senderid"];
            if (string.IsNullOrEmpty(apikey))
                return new JObject { ["status"] = "refused", ["reason"] = "no apikey given" }.ToString();
            int taken = 0;
            foreach (JToken sms in request["sms-list"] ?? new JArray())
            {
                if (string.IsNullOrEmpty((string)sms["mobiles"]))
                    continue;
                Record(sms["mobiles"] + "\t" + sms["message"] + "\t" + apikey + "\t" + senderid);
                taken++;
            }
            if (taken == 0)
                return new JObject { ["status"] = "refused", ["reason"] = "no recipient given" }.ToString();
            return new JObject { ["status"] = "success", ["senderid"] = senderid, ["messages"] = taken }.ToString();
        }

        static void Record(string line)
        {
            Console.WriteLine(line);
            if (recordFile != null)
                File.AppendAllText(recordFile, line + Environment.NewLine);
        }
    }
}
