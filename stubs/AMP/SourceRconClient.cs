// Stand-in for AMP's RCONPlugin: a Source RCON client that hands on to the CoreRCON package.
using System.Net;
using CoreRCON;
using ModuleShared;

namespace RCONPlugin
{
    public class SourceRconPacket(SourceRconPacket.PacketType type, string body)
    {
        public enum PacketType { Command, Response }

        public PacketType Type { get; } = type;
        public string Body { get; } = body;
    }

    public class SourceRconClient : IDisposable
    {
        private readonly SemaphoreSlim gate = new(1, 1);
        private RCON? client;
        private IPEndPoint? endpoint;
        private string password = "";
        private CancellationTokenSource? retries;

        /// <summary>True once the connection is authenticated.</summary>
        public bool StartupCheck => client != null;
        public event EventHandler<EventArgs<SourceRconPacket>>? DataReceived;

        /// <summary>Keeps trying to connect in the background until authenticated or cancelled.</summary>
        public Task Connect(IPAddress ip, int port, string password, CancellationToken token)
        {
            Disconnect();
            endpoint = new IPEndPoint(ip, port);
            this.password = password;
            retries = CancellationTokenSource.CreateLinkedTokenSource(token);
            CancellationToken stop = retries.Token;
            _ = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested && await Open() == null)
                {
                    await Task.Delay(1000, stop).ContinueWith(_ => { });
                }
            });
            return Task.CompletedTask;
        }

        /// <summary>The open connection, or a new one to the last endpoint; null when it can't be had.</summary>
        private async Task<RCON?> Open()
        {
            await gate.WaitAsync();
            try
            {
                if (client == null && endpoint != null)
                {
                    var rcon = new RCON(endpoint, password);
                    rcon.OnDisconnected += () => Interlocked.CompareExchange(ref client, null, rcon);
                    try
                    {
                        await rcon.ConnectAsync();
                    }
                    catch (Exception)
                    {
                        rcon.Dispose();
                        return null;
                    }
                    client = rcon;
                }
                return client;
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>Sends the body as a command; the reply, or null when there is none.</summary>
        public async Task<SourceRconPacket?> SendMessage(SourceRconPacket packet)
        {
            RCON? rcon = await Open();
            if (rcon == null)
            {
                return null;
            }
            try
            {
                return new SourceRconPacket(SourceRconPacket.PacketType.Response, await rcon.SendCommandAsync(packet.Body));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Sends a command and hands its reply to DataReceived.</summary>
        public async Task SendMessage(string text)
        {
            SourceRconPacket? reply = await SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.Command, text));
            if (reply != null)
            {
                DataReceived?.Invoke(this, new EventArgs<SourceRconPacket>(reply));
            }
        }

        /// <summary>Closes the connection and stops the retries; sends fail until the next Connect.</summary>
        public void Disconnect()
        {
            retries?.Cancel();
            endpoint = null;
            Interlocked.Exchange(ref client, null)?.Dispose();
        }

        public void Dispose() => Disconnect();
    }
}
