// Stand-in for SQL Server: listens on 127.0.0.1 (port from the first argument, 1433 when none)
// and serves each TDS client from PostgreSQL. POSTGRES_CONNECTION says how to reach PostgreSQL.
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 1433;
var postgres = Environment.GetEnvironmentVariable("POSTGRES_CONNECTION") ?? "Host=127.0.0.1;Port=5432;Username=standin;Password=standin";
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
while (true)
{
    var client = listener.AcceptTcpClient();
    client.NoDelay = true;
    new Thread(() => new Session(client, postgres).Run()) { IsBackground = true }.Start();
}
