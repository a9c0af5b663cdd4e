/*
 * STAND-IN for the Ralsavex server, not the server itself. Start:
 *   dotnet run --project stubs/RalsavexServer -- --urls http://127.0.0.1:5080 [--transcripts <folder>] [--admin-code 123456]
 *     [--release <installer> --release-version 1.2.3 [--release-key <Base64>]] [--max-bot-link https://…]
 * Without --admin-code a random six-digit code is made; it is printed at start. A MAX pairing
 * waits until "approve <install id>" is typed on the console (the line to type is printed).
 */
using System.Security.Cryptography;
using RalsavexServer;

var config = new ConfigurationBuilder().AddCommandLine(args).Build();
var adminCode = config["admin-code"] ?? RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
var app = StandInServer.Create(adminCode, config["transcripts"], args);
var state = app.Services.GetRequiredService<ServerState>();
_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
    {
        if (line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is ["approve", var installId])
        {
            if (state.Approve(installId) is { } device)
                app.Logger.LogInformation("Device paired: {User} ({Device}), install {Install}", device.UserName, device.DeviceName, installId);
            else
                app.Logger.LogWarning("No MAX pairing waits for install {Install}", installId);
        }
    }
});
app.Run();
