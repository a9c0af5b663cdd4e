/*
 * STAND-IN for the Ralsavex server, not the server itself. Start:
 *   dotnet run --project stubs/RalsavexServer -- --urls http://127.0.0.1:5080 [--transcripts <folder>] [--admin-code 123456]
 * Without --admin-code a random six-digit code is made; it is printed at start.
 */
using System.Security.Cryptography;
using RalsavexServer;

var config = new ConfigurationBuilder().AddCommandLine(args).Build();
var adminCode = config["admin-code"] ?? RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
var app = StandInServer.Create(adminCode, config["transcripts"], args);
app.Run();
