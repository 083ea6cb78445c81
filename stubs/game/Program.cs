// Stand-in for the game client (ge.exe): it reads its command line (-UseMiddle -KEY <key>),
// release/client.xml and the server list the launcher rewrote, connects to the first server,
// exchanges a greeting carrying its -KEY value, and stays alive until the server or a kill ends it.
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

var keyAt = Array.IndexOf(args, "-KEY");
var key = keyAt >= 0 && keyAt + 1 < args.Length ? args[keyAt + 1] : "";
var client = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "client.xml"));
var listUrl = client.Descendants("GameOption").First().Attribute("ServerListURL")!.Value;
var server = XDocument.Load(new Uri(listUrl).LocalPath).Descendants("server").First();
var host = server.Attribute("Server0_IP")!.Value;
var port = int.Parse(server.Attribute("Server0_Port")!.Value);

using var connection = new TcpClient();
await connection.ConnectAsync(host, port);
var stream = connection.GetStream();
await stream.WriteAsync(Encoding.ASCII.GetBytes($"HELLO {key}\n"));
using var reader = new StreamReader(stream, Encoding.ASCII);
Console.WriteLine(await reader.ReadLineAsync());
await reader.ReadToEndAsync();
