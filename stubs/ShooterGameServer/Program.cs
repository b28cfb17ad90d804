// Stand-in for ARK: Survival Evolved's dedicated server, ShooterGameServer (Steam app 376030). It serves only
// its RCON console (Source RCON), on MultiHome:RCONPort from its first argument: listplayers answers from
// players.txt ("Name, SteamID" a line) and getgamelog from the lines added to gamelog.txt, both in its working folder.
using System.Net;
using System.Net.Sockets;
using System.Text;

const string NoResponse = "Server received, But no response!!";
const int Auth = 3, AuthResponse = 2, ExecCommand = 2, ResponseValue = 0;

string[] parts = args[0].Split('?');
var options = new Dictionary<string, string>();
foreach (string[] option in parts.Skip(1).Select(p => p.Split('=', 2)).Where(p => p.Length == 2))
{
    options[option[0]] = option[1];
}
Console.WriteLine($"ShooterGameServer: map {parts[0]}, arguments: {string.Join(" ", args)}");

object gameLogLock = new();
int gameLogSent = Lines("gamelog.txt").Length;
var listener = new TcpListener(IPAddress.Parse(options.GetValueOrDefault("MultiHome", "0.0.0.0")), int.Parse(options["RCONPort"]));
listener.Start();
while (true)
{
    TcpClient connection = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(connection));
}

void Serve(TcpClient connection)
{
    using var stream = connection.GetStream();
    using var reader = new BinaryReader(stream);
    using var writer = new BinaryWriter(stream);
    bool authenticated = false;
    try
    {
        while (true)
        {
            int size = reader.ReadInt32(), id = reader.ReadInt32(), type = reader.ReadInt32();
            byte[] body = reader.ReadBytes(size - 8);
            string text = Encoding.UTF8.GetString(body, 0, Math.Max(0, body.Length - 2));
            if (type == Auth)
            {
                authenticated = text == options.GetValueOrDefault("ServerAdminPassword");
                Write(writer, authenticated ? id : -1, AuthResponse, "");
            }
            else if (authenticated && type == ExecCommand)
            {
                string command = text.Trim().ToLowerInvariant();
                Write(writer, id, ResponseValue, Answer(command));
                if (command == "doexit")
                {
                    Environment.Exit(0);
                }
            }
        }
    }
    catch (IOException)
    {
    }
}

static string[] Lines(string file) => File.Exists(file) ? File.ReadAllLines(file) : [];

static void Write(BinaryWriter writer, int id, int type, string body)
{
    byte[] bytes = Encoding.UTF8.GetBytes(body);
    writer.Write(bytes.Length + 10);
    writer.Write(id);
    writer.Write(type);
    writer.Write(bytes);
    writer.Write((short)0);
    writer.Flush();
}

string Answer(string command)
{
    switch (command)
    {
        case "listplayers":
            string[] players = Lines("players.txt").Where(l => l.Trim() != "").ToArray();
            return players.Length == 0 ? "No Players Connected" : string.Join("\n", players.Select((p, i) => $"{i}. {p.Trim()}"));
        case "getgamelog":
            lock (gameLogLock)
            {
                string[] lines = Lines("gamelog.txt");
                string[] added = lines.Skip(gameLogSent).ToArray();
                gameLogSent = lines.Length;
                return added.Length == 0 ? NoResponse : string.Join("\n", added.Select(l => $"{DateTime.Now:yyyy.MM.dd_HH.mm.ss}: {l}"));
            }
        // ARK's saveworld command saves the world to disk, but this stub saves nothing and only
        // returns the reply text.
        case "saveworld":
            return "World Saved";
        case "doexit":
            return "Exiting...";
        default:
            return NoResponse;
    }
}
