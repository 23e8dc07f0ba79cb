/*
 * Drives one round trip by hand. The server side turns a 3G send request into data, and the client
 * side passes that data to a callback that prints it and reports success. The client's answer then
 * goes back to the server side, and the cache folder is listed before the round and counted after
 * it.
 */
using LLEAP.ClientServer.Util;
using System;
using System.IO;

// Queues an application start event, then relays it once as the server and the client do.
var manager = TelemetryRelayManager.Get();
// The exception argument is ignored; only the message is printed.
Action<Exception?, string> log = (e, message) => Console.WriteLine($"Error: {message}");
long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

manager.SendApplicationStartEvent(now, now, "ri_app", "example-serial");
Console.WriteLine($"Queued: {string.Join(", ", Directory.GetFiles(manager.CacheFolder))}");

string? dataToSend = manager.OnRelayRequestChangedOnServer(manager.Create3GRelaySendRequest(), log);
// A null result from the server side becomes an empty string before it reaches the client side.
var (sentAnswer, sentOk) = manager.OnRelayRequestChangedOnClient(dataToSend ?? "", (data, type) =>
{
    Console.WriteLine($"Client sends {type}: {data}");
    return true;
}, log);
Console.WriteLine($"Sent: {sentOk}");

manager.OnRelayRequestChangedOnServer(sentAnswer ?? "", log);
Console.WriteLine($"Left in the cache: {Directory.GetFiles(manager.CacheFolder).Length} files");
