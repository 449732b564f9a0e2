/*
 * Sends one SMS through an HTTP gateway and writes the service's daily log. InvokeSMSAlert picks a
 * request style from its method-type text: either a JSON POST built from an API key and sender id,
 * or a URL whose query string is filled by replacing placeholders such as #to and #message. Both
 * styles hand back the gateway's reply text for the caller to inspect. IsBase64 and
 * DecodeUrlBase64 let third-party messages arrive Base64-encoded.
 */
using System;
using System.Linq;
using System.IO;
using System.Data;
using System.Net;
using System.Text;
using System.Web;

namespace SMSScheduler
{
    public class SMSUtilities
    {
        /// <summary>
        /// Rejects null, empty, whitespace-containing and lengths that no Base64 can have, then
        /// decodes with DecodeUrlBase64, so the standard and the URL-safe alphabet pass, padded or
        /// not. The decoded bytes must be valid UTF-8, so a plain word such as "test" is not taken
        /// for Base64; a short one such as "OK" that decodes to text still is.
        /// </summary>
        public static Boolean IsBase64(string base64String)
        {
            if (string.IsNullOrEmpty(base64String) || base64String.Length % 4 == 1
               || base64String.Contains(" ") || base64String.Contains("\t") || base64String.Contains("\r") || base64String.Contains("\n"))
                return false;
            try
            {
                // The strict decoder throws on invalid byte sequences, and the catch below turns
                // that into false.
                new UTF8Encoding(false, true).GetString(DecodeUrlBase64(base64String));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static byte[] DecodeUrlBase64(string s)
        {
            // Maps the URL-safe '-' and '_' back to '+' and '/', then pads with '=' to the next
            // multiple of four: a 6-character input becomes 8 characters ending in "==", while a
            // 5-character one would get "===", which FromBase64String rejects.
            s = s.Replace('-', '+').Replace('_', '/').PadRight(4 * ((s.Length + 3) / 4), '=');
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// MethodType, taken from the row's Remark column in SMSJob, chooses the path by
        /// case-sensitive substring, and "json" is tested first. Any exception inside is logged and
        /// an empty string is returned, the same value as an empty reply.
        /// </summary>
        public static string InvokeSMSAlert(string SMSGatewayURL, string userId, string Password, string ToNo, string Message, string MethodType, string Parameters, int TrayId, string GUID, string templateid)
        {
            string ClientMessage = "";
            string urlQueryString = "";
            try
            {
                if (MethodType.Contains("json") == true)
                {
                    // Parameters needs at least two '&'-separated pairs. The value after '=' in
                    // the first pair becomes the API key and in the second the sender id, so
                    // "k=abc&d=XYZ" gives "abc" and "XYZ". Fewer pairs, or a pair without '=',
                    // throws IndexOutOfRangeException into the catch below.
                    string[] ParamPairs = Parameters.Split('&');
                    string[] ApiKeyPair = ParamPairs[0].Split('=');
                    string[] DisplayPair = ParamPairs[1].Split('=');
                    string APIKey = ApiKeyPair[1].Trim();
                    string display = DisplayPair[1].Trim();
                    //Using the json request
                    ClientMessage = MakeWebRequestJSON(SMSGatewayURL, APIKey, ToNo, Message, display);
                }
                else if (MethodType.Contains("thridParty") == true)
                {
                    //Decode Base64 message
                    if (IsBase64(Message))
                    {
                        // A message that passes IsBase64 is replaced by its decoded UTF-8 text
                        // before it is escaped into the URL.
                        byte[] bytes = DecodeUrlBase64(Message);
                        Message = System.Text.Encoding.UTF8.GetString(bytes); //decoded message
                    }
                    // The values are URL encoded, so spaces, '&', '+' or '#' in the text reach the
                    // gateway as they are.
                    Parameters = Parameters.Replace("#to", Uri.EscapeDataString(ToNo.Trim())).Replace("#message", Uri.EscapeDataString(Message));
                    urlQueryString = SMSGatewayURL + "?" + Parameters;
                    ClientMessage = MakeWebRequest(urlQueryString);
                }
                else
                {
                    //Using the POST method
                    Parameters = Parameters.Replace("#to", Uri.EscapeDataString(ToNo.Trim()));
                    // String.Replace swaps every occurrence, so a placeholder may appear more than
                    // once, and one that is absent leaves Parameters unchanged.
                    Parameters = Parameters.Replace("#message", Uri.EscapeDataString(Message));
                    Parameters = Parameters.Replace("#GUID", Uri.EscapeDataString(GUID));
                    Parameters = Parameters.Replace("#templateid", Uri.EscapeDataString(templateid));
                    Parameters = Parameters.Replace("#GUID", GUID);
                    urlQueryString = SMSGatewayURL + "?" + Parameters;                    
                    // Only the gateway base URL is logged, not the filled query string holding the
                    // recipient and the message.
                    WriteToFile("urlQueryString:" + SMSGatewayURL);
                    ClientMessage = MakeWebRequest(urlQueryString);
                }
            }
            catch (Exception ex)
            {
                WriteToFile("Service Exception:" + ex.Message);
            }

            return ClientMessage;
        }
        /// <summary>
        /// The JSON body is built by string concatenation, with each value escaped as a JSON string,
        /// so a quote, backslash or newline in the message stays inside it. Errors are logged and
        /// give an empty reply.
        /// </summary>
        protected static string MakeWebRequestJSON(string SMSGatewayURL, string APIKey, string to, string message, string display)
        {
            string response = "";
            try
            {
                string jsonBody = "{\r\n\"apikey\": \"" + HttpUtility.JavaScriptStringEncode(APIKey) + "\",\r\n\"senderid\": \"" + HttpUtility.JavaScriptStringEncode(display) + "\",\r\n\"unicode\": \"yes\",\r\n\"schedule\": \"\",\r\n\"sending-time\": \"\",\r\n\"message-type\": \"sms\",\r\n\"sms-list\": [\r\n{\r\n\"message\": \"" + HttpUtility.JavaScriptStringEncode(message) + "\",\r\n\"mobiles\": \"" + HttpUtility.JavaScriptStringEncode(to) + "\",\r\n\"client-sms-ids\": \"\"\r\n}\r\n]\r\n}";
                WebClient client = new WebClient();                
                client.Headers["Content-type"] = "application/json";
                // UploadString encodes the body with this encoding, so message text outside ASCII
                // is sent as UTF-8.
                client.Encoding = System.Text.Encoding.UTF8;
                 response = client.UploadString(SMSGatewayURL, "POST", jsonBody);
              
            }
            catch (Exception ex)
            {
                WriteToFile("Service Exception:" + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Sends a POST with an empty form body, so all data travels in the query string. Only the
        /// first line of the response is returned, or null when the body is empty. Errors are not
        /// caught here: GetResponse throws WebException on HTTP error statuses, and InvokeSMSAlert
        /// catches it.
        /// </summary>
        public static string MakeWebRequest(string strURL)
        {
            string postData = "";
            StreamWriter requestWriter = null;
            System.Net.HttpWebRequest webRequest = null;
            string output = null;
            webRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(strURL);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            requestWriter = new StreamWriter(webRequest.GetRequestStream());
            requestWriter.Write(postData);
            requestWriter.Close();

            using (System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)webRequest.GetResponse())
            {
                StreamReader sRead = new StreamReader(webResponse.GetResponseStream());
                output = sRead.ReadLine();
                sRead.Close();
            }

            return output;
        }
        #region WriteToFile

        /// <summary>
        /// Creates Logs under the application base directory when it is missing, then adds Message
        /// as one line to that day's file. The name uses the current culture's short date with '/'
        /// turned into '_', so another separator stays in the name as it is.
        /// </summary>
        public static void WriteToFile(string Message)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.ToShortDateString().Replace("/", "_") + ".txt";
            if (!File.Exists(filepath))
            {
                // Create a file to write to.   
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
        }
        #endregion
    }
}
