/*
 * Runs a LocalInputServer from the command line, printing each received message as JSON and
 * answering it with enabled true, until a line is read from input.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

internal static class Program
{
    internal static int Main(string[] args)
    {
        int port;
        // Exits with code 2 when the origin is missing or the port is not an integer.
        if (args.Length < 2 || !int.TryParse(args[1], out port)) { Console.Error.WriteLine("usage: LocalInputServer.exe ORIGIN PORT"); return 2; }
        var serializer = new JavaScriptSerializer();
        var server = new LocalInputServer(args[0], port,
            message => { Console.WriteLine(serializer.Serialize(message)); return new Dictionary<string, object> { { "enabled", true } }; },
            binding => Console.WriteLine("page disconnected: " + serializer.Serialize(binding)));
        server.Start();
        Console.WriteLine("listening on ws://127.0.0.1:" + port + "/input for origin " + args[0]);
        Console.ReadLine(); server.Stop(); return 0;
    }
}
