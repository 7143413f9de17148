// Runs one stand-in on a loopback port until Enter is pressed:
//   dotnet run --project stubs -- <stand-in> <port> [arguments of that stand-in]
using BeldeRia.Stubs;

if (args.Length < 2 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: BeldeRia.Stubs <stand-in> <port> [args]");
    return 2;
}
Func<StubRequest, StubResponse>? handler = args[0] switch
{
    "zatca" when args.Length >= 4 => new ZatcaStandIn(args[2], args[3]).Handle, // <CSID binarySecurityToken> <secret>
    "eta" when args.Length >= 4 => new EtaStandIn(args[2], args[3]).Handle,     // <client id> <client secret>
    _ => null,
};
if (handler == null)
{
    Console.Error.WriteLine($"unknown stand-in: {args[0]}");
    return 2;
}
using var host = new StubHost(handler, port);
Console.WriteLine($"{args[0]} listening on {host.BaseUrl}");
Console.ReadLine();
return 0;
