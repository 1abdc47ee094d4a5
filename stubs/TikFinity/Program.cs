// Stand-in for TikFinity's Event API: accepts WebSocket connections at the URL given as its argument
// (ws://localhost:21213/ when none is given) and sends each line typed on standard input as one text
// message to every connected client, dropping a client that has gone away.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;

var url = new Uri(args.Length > 0 ? args[0] : "ws://localhost:21213/");
var listener = new HttpListener();
listener.Prefixes.Add("http://" + url.Authority + url.AbsolutePath.TrimEnd('/') + "/");
listener.Start();
var clients = new List<WebSocket>();

void Drop(WebSocket client)
{
    lock (clients) if (!clients.Remove(client)) return;
    client.Abort();
    Console.Error.WriteLine("Client left.");
}

_ = Task.Run(async () =>
{
    while (true)
    {
        var context = await listener.GetContextAsync();
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            context.Response.Close();
            continue;
        }
        var client = (await context.AcceptWebSocketAsync(null)).WebSocket;
        lock (clients) clients.Add(client);
        Console.Error.WriteLine("Client connected.");
        // Reading until the client closes is how a client that has gone away is noticed.
        _ = Task.Run(async () =>
        {
            try
            {
                var buffer = new byte[1024];
                while ((await client.ReceiveAsync(buffer, default)).MessageType != WebSocketMessageType.Close) { }
            }
            catch (Exception) { }
            Drop(client);
        });
    }
});

Console.Error.WriteLine($"Event API stand-in at {url}; each line typed is sent to every client.");
while (Console.ReadLine() is { } line)
{
    WebSocket[] targets;
    lock (clients) targets = clients.ToArray();
    foreach (var client in targets)
    {
        try { await client.SendAsync(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text, true, default); }
        catch (Exception) { Drop(client); }
    }
    Console.Error.WriteLine($"Sent to {targets.Length} client(s).");
}
