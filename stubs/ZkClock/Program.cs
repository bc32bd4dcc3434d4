// Stand-in for a ZKTeco time clock on the TCP 4370 protocol, for trying the program and for tests
// without a device. It listens on 127.0.0.1 and holds the users, punches and fingerprint templates
// read from a small text file; what the program changes (time, cleared punches, written or deleted
// users, uploaded templates) lives in memory only and is not written back.
//
//   dotnet run --project stubs/ZkClock -- <port> <file>
//
// The file: one record per line, fields separated by '|'; blank lines and lines starting with '#'
// are skipped. Fields in brackets may be left out.
//
//   option|<name>|<value>     answered to the option query ~<name> (SerialNumber, DeviceName,
//                             Platform); option Firmware answers the firmware query
//   commkey|<number>          communication password the clock asks for (0 or absent: none)
//   user|<uid>|<user id>|<name>[|<privilege>|<card>|<password>|<group>]
//   punch|<user id>|<yyyy-MM-dd HH:mm:ss>[|<state 0-5>|<verify code>]   (defaults 0 and 1)
//   finger|<uid>|<finger 0-9>|<template in base64>
//   card|<number>             a card held to the reader: sent as a card event after each card-event subscription
//
// Users go out as 72-byte records, punches as 40-byte records.

using ZkClock;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: ZkClock <port> <file>");
    return 2;
}

using var clock = ZkClockServer.Start(File.ReadAllText(args[1]), port);
Console.WriteLine($"ZKTeco stand-in clock on 127.0.0.1:{clock.Port}: {clock.Users.Length} users, {clock.Punches.Length} punches. Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
