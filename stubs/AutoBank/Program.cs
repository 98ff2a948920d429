// Starts the Auto Bank stand-in: dotnet run --project stubs/AutoBank -- PORT
using System;
using System.Threading;
using AutoBank;

var server = new AutoBankServer();
server.Start(args.Length > 0 ? int.Parse(args[0]) : 8080);
Console.WriteLine($"Auto Bank stand-in on 127.0.0.1:{server.Port}; start the game with http_proxy=http://127.0.0.1:{server.Port}");
Thread.Sleep(Timeout.Infinite);
