// Stand-in for the packer program galrozaPacker.dll, which is not part of this project: the server
// starts it as "dotnet galrozaPacker.dll PACKERID SERVERID" and finds it in /proc. It prints its
// packer and server ids and runs until it is stopped.
Console.WriteLine($"galrozaPacker stand-in: packer {args.ElementAtOrDefault(0)}, server {args.ElementAtOrDefault(1)}");
Thread.Sleep(Timeout.Infinite);
