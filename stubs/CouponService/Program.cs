// Stand-in for the coupon service that JalviRoMethods talks to; the real service can't be had
// here. It knows the desks and cards in coupons.json, checks each request's signature and keeps
// every coupon's state in memory while it runs.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CouponService
{
    public record Coupon(decimal percent, string description);

    public class Service
    {
        private readonly Dictionary<string, string> desks;
        private readonly Dictionary<string, Coupon> cards;
        // "verified" or "served"; a card with no entry can be verified.
        private readonly Dictionary<string, string> states = new();
        private readonly HttpListener listener = new();

        public static void Main(string[] args)
        {
            new Service(args[0]);
            Console.WriteLine("Coupon service stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public Service(string url)
        {
            var config = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "coupons.json")));
            desks = config["desks"].ToObject<Dictionary<string, string>>();
            cards = config["cards"].ToObject<Dictionary<string, Coupon>>();
            listener.Prefixes.Add(url);
            listener.Start();
            _ = Listen();
        }

        public void Stop() => listener.Close();

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var (status, reply) = Answer(context.Request, body);
                var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/vnd.api+json";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        private static (int, JObject) Refuse(int status, string title, bool canBeForced = false) =>
            (status, new JObject { ["errors"] = new JArray(new JObject { ["title"] = title, ["status"] = status.ToString(), ["can-be-forced"] = canBeForced }) });

        private (int, JObject) Answer(HttpListenerRequest request, string body)
        {
            string path = request.Url.AbsolutePath;
            string signed = request.Headers["ts"] + "_" + path + "_" + body;
            if (!desks.TryGetValue(request.Headers["deskuid"] ?? "", out var key)
                || request.Headers["sign"] != Convert.ToHexStringLower(HMACSHA256.HashData(SHA256.HashData(Encoding.UTF8.GetBytes(key)), Encoding.UTF8.GetBytes(signed))))
                return Refuse(401, "Unknown desk or wrong signature");

            var attributes = JsonConvert.DeserializeObject<JObject>(body, new JsonSerializerSettings { FloatParseHandling = FloatParseHandling.Decimal })["data"]["attributes"];
            string card = (string)attributes["loyal_card_number"] ?? "";
            if (!cards.TryGetValue(card, out var coupon)) return Refuse(404, "Unknown card");
            states.TryGetValue(card, out var state);

            switch (request.HttpMethod + " " + path)
            {
                case "POST /coupons/verify":
                    if (state == "served") return Refuse(409, "Coupon already served");
                    if (state == "verified" && !(bool)attributes["force"]) return Refuse(409, "Coupon already verified", true);
                    states[card] = "verified";
                    decimal discount = Math.Round((decimal)attributes["total_sum"] * coupon.percent / 100, 2, MidpointRounding.AwayFromZero);
                    return (200, new JObject { ["data"] = new JObject { ["id"] = card, ["type"] = "coupons",
                        ["attributes"] = new JObject { ["discount-sum"] = discount, ["description"] = coupon.description } } });
                case "PATCH /coupons/serve":
                    if (state != "verified") return Refuse(409, "Coupon not verified");
                    states[card] = "served";
                    return (200, new JObject());
                case "PATCH /coupons/return":
                    if (state != "served") return Refuse(409, "Coupon not served");
                    states.Remove(card);
                    return (200, new JObject());
                default:
                    return Refuse(404, "Unknown path");
            }
        }
    }
}
