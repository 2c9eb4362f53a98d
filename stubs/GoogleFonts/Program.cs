// Stand-in for the Google Fonts web API, started from the command line:
//   dotnet run --project stubs/GoogleFonts -- <font folder[:folder…]> <port> <certificate PEM path>
using GoogleFonts;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: GoogleFonts <font folder[:folder…]> <port> <certificate PEM path>");
    return 2;
}
await using FontServer server = await FontServer.StartAsync(args[0], int.Parse(args[1]), args[2]);
Console.WriteLine($"Google Fonts stand-in: {server.ApiUrl} (certificate: {args[2]})");
await server.WaitForShutdownAsync();
return 0;
