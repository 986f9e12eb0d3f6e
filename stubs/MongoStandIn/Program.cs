// Stand-in for a MongoDB server, which cannot be had here. Usage: dotnet run --project stubs/MongoStandIn [port]
using MongoStandIn;

var server = new MongoServer(args.Length > 0 ? int.Parse(args[0]) : 27017);
Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
