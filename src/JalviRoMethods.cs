using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace JalviRo
{
    public static class JalviRoMethods
    {
        /// <summary>
        /// Secret used only to derive the signing key in HashHMACHex; it is never put in a header
        /// or in the body.
        /// </summary>
        private static string key = "";
        /// <summary>
        /// Sent unchanged as the deskuid header on every request.
        /// </summary>
        private static string desk = "";
        /// <summary>
        /// Base address. Each call appends one of the three path suffixes below to it to form the
        /// URL.
        /// </summary>
        private static string server = "";
        /// <summary>
        /// verify, serve and ret are the path suffixes for VerifyCoupon, ServeCoupon and
        /// RefundCoupon. The suffix alone, without the base address, is what goes into the signed
        /// string.
        /// </summary>
        private static string verify = "";
        private static string serve = "";
        private static string ret = "";

        /// <summary>
        /// Because the event starts with an empty delegate, it can be raised with no subscriber,
        /// and the catch blocks below invoke it without a null check.
        /// </summary>
        public static event Action<string> OnLog = delegate { };

        /// <summary>
        /// Must run before any call, since every request reads these shared fields. Calling it
        /// again replaces all six values for later calls.
        /// </summary>
        public static void Init(string _key, string _desk, string _server, string _verify, string _serve, string _return)
        {
            key = _key;
            desk = _desk;
            server = _server;
            verify = _verify;
            serve = _serve;
            ret = _return;
        }

        /// <summary>
        /// Posts the check for verification and returns the parsed reply with Success true. On an
        /// HTTP error that has a body, it returns that body parsed, with Success false. It returns
        /// null when there is no error body, when the body does not parse, or when any other
        /// exception occurs.
        /// </summary>
        public static Response VerifyCoupon(string loyal_card_number, string waiter_name, DateTime curre_desk_time, DateTime open_table_time, int guests, decimal total_sum, JalviRoCheck[] check, bool force = false)
        {
            // Uses default settings, so null reference properties such as data.id are written as
            // null rather than omitted, unlike the other two calls.
            var serializer = new JsonSerializer();
            try
            {
                var request = new Request();
                request.data = new JalviRoData();

                // The extended attribute type is used so that guests, total_sum, force and
                // meta_info are serialized. Json.NET writes the runtime type's properties even
                // though JalviRoData.attributes is declared as the base type.
                var attr = new JalviRoAttributesExtra();

                attr.loyal_card_number = loyal_card_number;
                attr.waiter_name = waiter_name;
                attr.current_desk_time = curre_desk_time;
                attr.open_table_time = open_table_time;
                attr.guests = guests;
                attr.total_sum = total_sum;
                attr.force = force;
                attr.meta_info = new MetaInfo();
                attr.meta_info.check = check;

                request.data.attributes = attr;
                request.data.type = "coupons";
                
                var reqJson = new StringBuilder();
                var writer = new StringWriter(reqJson);
                // The exact string produced here is both signed and sent as the body, so the
                // signature covers the same text the server receives.
                serializer.Serialize(writer, request);

                string resultJson = reqJson.ToString();
                if (OnLog != null) OnLog("Request: " + resultJson);

                // The URL joins the base address and the suffix, but only the suffix is signed.
                string _ServicePoint = server + verify;
                string _path = verify;

                WebClient client = new WebClient();
                client.Headers.Add("Accept", "application/vnd.api+json");
                client.Headers.Add("deskuid", desk);
                client.Headers.Add("Content-Type", "application/vnd.api+json");
                client.Headers.Add("Cache-Control", "no-cache");
                // Whole seconds since the Unix epoch in UTC, truncated, so 90.7 seconds becomes
                // 90. The ts header and the signed string both take this one value, so they agree.
                Int32 unixTimestamp = (Int32)(DateTime.UtcNow.Subtract(DateTime.UnixEpoch)).TotalSeconds;
                client.Headers.Add("ts", unixTimestamp.ToString());
                // The signed string is the timestamp, path and body joined by underscores. For
                // example, ts 90, path "p" and body "{}" give "90_p_{}".
                var data = unixTimestamp.ToString() + "_" + _path + "_" + resultJson;
                string _sign = HashHMACHex(key, data);
                client.Headers.Add("sign", _sign);
                client.Encoding = Encoding.UTF8;
                string _reply = client.UploadString(_ServicePoint, "POST", resultJson);
                if (OnLog != null) OnLog("Response: "+_reply);

                var js = new JsonTextReader(new StringReader(_reply));
                var res = serializer.Deserialize<Response>(js);
                // Whatever the reply held, Success is overwritten here to tell a parsed success
                // from a parsed error body.
                res.Success = true;
                return res;
            }
            catch (WebException WebEx)
            {
                using Stream s = WebEx.Response == null ? null : WebEx.Response.GetResponseStream();
                OnLog(WebEx.ToString());
                if (s != null)
                {
                    // The error reply is read in full and logged before parsing, so the raw text
                    // is kept even if parsing fails.
                    string content = new StreamReader(s).ReadToEnd();
                    OnLog(content);
                    try
                    {

                        var js = new JsonTextReader(new StringReader(content));
                        var res = serializer.Deserialize<Response>(js);
                        // An empty body makes Deserialize return null, so this assignment throws
                        // and the catch below returns null.
                        res.Success = false;
                        return res;
                    }
                    catch (Exception ex)
                    {
                        OnLog(ex.ToString());
                        return null;
                    }
                }
                else return null;
            }
            catch (Exception ex)
            {
                OnLog(ex.ToString());
                return null;
            }
        }


        /// <summary>
        /// Sends a PATCH with the card number and times to the serve path. The reply is logged but
        /// not parsed: on success it returns a new Response with only Success set, and data and
        /// errors left null. Errors are handled as in VerifyCoupon.
        /// </summary>
        public static Response ServeCoupon(string loyal_card_number, DateTime curre_desk_time, DateTime close_table_time)
        {
            try
            {
                var request = new Request();
                request.data = new JalviRoData();

                request.data.attributes = new JalviRoAttributes();

                request.data.attributes.loyal_card_number = loyal_card_number;
                request.data.attributes.current_desk_time = curre_desk_time;
                request.data.attributes.close_table_time = close_table_time;
                request.data.type = "coupons";
                // Ignoring nulls drops id and waiter_name here. The DateTime fields are not
                // nullable, so open_table_time is still written with its default value.
                var jsonString = JsonConvert.SerializeObject(request, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });

                if (OnLog != null) OnLog("Request: " + jsonString);

                string _ServicePoint = server + serve;
                string _path = serve;

                WebClient client = new WebClient();
                client.Headers.Add("Accept", "application/vnd.api+json");
                client.Headers.Add("deskuid", desk);
                client.Headers.Add("Content-Type", "application/vnd.api+json");
                client.Headers.Add("Cache-Control", "no-cache");
                Int32 unixTimestamp = (Int32)(DateTime.UtcNow.Subtract(DateTime.UnixEpoch)).TotalSeconds;
                client.Headers.Add("ts", unixTimestamp.ToString());
                var data = unixTimestamp.ToString() + "_" + _path + "_" + jsonString;
                string _sign = HashHMACHex(key, data);
                client.Headers.Add("sign", _sign);
                client.Encoding = Encoding.UTF8;
                string _reply = client.UploadString(_ServicePoint, "PATCH", jsonString);
                OnLog(_reply);
                return new Response() { Success = true };
            }
            catch (WebException WebEx)
            {
                using Stream s = WebEx.Response == null ? null : WebEx.Response.GetResponseStream();
                OnLog(WebEx.ToString());
                if (s != null)
                {
                    string content = new StreamReader(s).ReadToEnd();
                    OnLog(content);
                    try
                    {
                        var serializer = new JsonSerializer();
                        var js = new JsonTextReader(new StringReader(content));
                        var res = serializer.Deserialize<Response>(js);
                        res.Success = false;
                        return res;
                    }
                    catch (Exception ex)
                    {
                        OnLog(ex.ToString());
                        return null;
                    }
                }
                else return null;

            }
            catch (Exception ex)
            {
                OnLog(ex.ToString());
                return null;
            }
        }


        /// <summary>
        /// Follows the same PATCH flow as ServeCoupon against the ret path, filling only the card
        /// number. The three DateTime attributes still appear in the body with default values
        /// because they cannot be null.
        /// </summary>
        public static Response RefundCoupon(string loyal_card_number)
        {
            try
            {
                var request = new Request();
                request.data = new JalviRoData();

                request.data.attributes = new JalviRoAttributes();

                request.data.attributes.loyal_card_number = loyal_card_number;
                request.data.type = "coupons";
                var jsonString = JsonConvert.SerializeObject(request, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });

                if (OnLog != null) OnLog("Request: " + jsonString);

                string _ServicePoint = server + ret;
                string _path = ret;

                WebClient client = new WebClient();
                client.Headers.Add("Accept", "application/vnd.api+json");
                client.Headers.Add("deskuid", desk);
                client.Headers.Add("Content-Type", "application/vnd.api+json");
                client.Headers.Add("Cache-Control", "no-cache");
                Int32 unixTimestamp = (Int32)(DateTime.UtcNow.Subtract(DateTime.UnixEpoch)).TotalSeconds;
                client.Headers.Add("ts", unixTimestamp.ToString());
                var data = unixTimestamp.ToString() + "_" + _path + "_" + jsonString;
                string _sign = HashHMACHex(key, data);
                client.Headers.Add("sign", _sign);
                client.Encoding = Encoding.UTF8;
                string _reply = client.UploadString(_ServicePoint, "PATCH", jsonString);
                OnLog(_reply);
                return new Response() { Success = true };
            }
            catch (WebException WebEx)
            {
                using Stream s = WebEx.Response == null ? null : WebEx.Response.GetResponseStream();
                OnLog(WebEx.ToString());
                if (s != null)
                {
                    string content = new StreamReader(s).ReadToEnd();
                    OnLog(content);
                    try
                    {
                        var serializer = new JsonSerializer();
                        var js = new JsonTextReader(new StringReader(content));
                        var res = serializer.Deserialize<Response>(js);
                        res.Success = false;
                        return res;
                    }
                    catch (Exception ex)
                    {
                        OnLog(ex.ToString());
                        return null;
                    }
                }
                else return null;

            }
            catch (Exception ex)
            {
                OnLog(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns a 64-character lowercase hex HMAC-SHA256 of message. The HMAC key is the SHA-256
        /// digest of the UTF-8 key text, not the raw key, so the server must derive its key the
        /// same way.
        /// </summary>
        public static string HashHMACHex(string key, string message)
        {
            var hash = new HMACSHA256(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key)));
            // BitConverter yields dash-separated uppercase pairs such as "AB-01"; removing the
            // dashes and lowering the case gives "ab01".
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(message))).Replace("-", "").ToLower();
        }
    }

    /// <summary>
    /// Reply envelope: data is expected on success and errors on failure, though either may be null
    /// after parsing.
    /// </summary>
    public class Response
    {
        /// <summary>
        /// Set by the calling method after parsing, not taken from the reply.
        /// </summary>
        public bool Success { get; set; }
        public JalviRoResponseData data { get; set; }
        public Error[] errors { get; set; }
    }

    public class JalviRoResponseData
    {
        public string id { get; set; }
        public string type { get; set; }
        public ResponseAttributes attributes { get; set; }
    }

    public class ResponseAttributes
    {
        /// <summary>
        /// Maps the hyphenated JSON name to a valid C# property name. The request classes have no
        /// such mappings, so their underscore names are sent as written.
        /// </summary>
        [JsonProperty(PropertyName = "discount-sum")]
        public decimal discount_sum { get; set; }
        public string description { get; set; }
    }

    public class Error
    {
        public string title { get; set; }
        /// <summary>
        /// Parsed from the hyphenated can-be-forced member of each error entry.
        /// </summary>
        [JsonProperty(PropertyName = "can-be-forced")]
        public bool can_be_forced { get; set; }
        public string status { get; set; }
    }

    public class Request
    {
        public JalviRoData data { get; set; }
    }

    /// <summary>
    /// Envelope placed under "data". Every call sets type to "coupons"; id is never assigned.
    /// </summary>
    public class JalviRoData
    {
        public string type { get; set; }
        public string id { get; set; }
        public JalviRoAttributes attributes { get; set; }
    }

    /// <summary>
    /// Shared by all three calls, and each call fills only some of the fields. Any DateTime field
    /// left unset serializes as DateTime.MinValue.
    /// </summary>
    public class JalviRoAttributes
    {
        public string loyal_card_number { get; set; }
        public string waiter_name { get; set; }
        public DateTime current_desk_time { get; set; }
        public DateTime open_table_time { get; set; }
        public DateTime close_table_time { get; set; }
    }



    /// <summary>
    /// Only VerifyCoupon builds this subtype. Its extra fields appear in the body alongside the
    /// base attributes.
    /// </summary>
    public class JalviRoAttributesExtra : JalviRoAttributes
    {
        public int guests { get; set; }
        public decimal total_sum { get; set; }
        public bool force { get; set; }
        public MetaInfo meta_info { get; set; }
    }

    /// <summary>
    /// Nests the check lines under meta_info.check in the verify request body.
    /// </summary>
    public class MetaInfo
    {
        public JalviRoCheck[] check { get; set; }
    }

    /// <summary>
    /// One check line passed into VerifyCoupon. Its name, total and category are sent under those
    /// same names.
    /// </summary>
    public class JalviRoCheck
    {
        public string name { get; set; }
        public decimal total { get; set; }
        public string category { get; set; }
    }
}
