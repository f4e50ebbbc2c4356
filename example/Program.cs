// Verifies, serves or refunds one card's coupon and prints the outcome:
//   dotnet run --project example -- SERVER DESK KEY verify CARD NAME:CATEGORY:PRICE [NAME:CATEGORY:PRICE ...]
//   dotnet run --project example -- SERVER DESK KEY serve CARD
//   dotnet run --project example -- SERVER DESK KEY refund CARD
using System.Globalization;
using JalviRo;

string card = args[4];
JalviRoMethods.OnLog += Console.WriteLine;
JalviRoMethods.Init(args[2], args[1], args[0], "/coupons/verify", "/coupons/serve", "/coupons/return");

Response response;
switch (args[3])
{
    case "verify":
        var check = args.Skip(5).Select(line => line.Split(':'))
            .Select(p => new JalviRoCheck { name = p[0], category = p[1], total = decimal.Parse(p[2], CultureInfo.InvariantCulture) })
            .ToArray();
        Response Verify(bool force) =>
            JalviRoMethods.VerifyCoupon(card, "Anna", DateTime.Now, DateTime.Now.AddMinutes(-45), 2, check.Sum(c => c.total), check, force);
        response = Verify(false);
        if (response?.errors?.Any(e => e.can_be_forced) == true) response = Verify(true);
        break;
    case "serve":
        response = JalviRoMethods.ServeCoupon(card, DateTime.Now, DateTime.Now);
        break;
    case "refund":
        response = JalviRoMethods.RefundCoupon(card);
        break;
    default:
        Console.WriteLine("The job is verify, serve or refund.");
        return 1;
}

if (response == null)
    Console.WriteLine("no reply");
else if (response.Success)
    Console.WriteLine(response.data?.attributes is { } a ? $"Success: discount-sum {a.discount_sum}, {a.description}" : "Success");
else
    foreach (var error in response.errors ?? [])
        Console.WriteLine($"Error {error.status}: {error.title} (can-be-forced: {error.can_be_forced})");
return response?.Success == true ? 0 : 1;
