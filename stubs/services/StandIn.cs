// Stand-in for the servers the launcher talks to (update portal, gated test channel, sign-in
// gateway and game tunnel, service status): one ASP.NET Core program on loopback HTTPS with a
// certificate it makes at start. Every signed document is computed from the data folder at
// request time and signed with the project's development key.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace Brararia.Stubs;

public sealed class StandIn : IAsyncDisposable
{
    /// <summary>The host names the stand-in answers for.</summary>
    public static readonly string[] Hosts =
        ["game-portal.example", "dl.updates.example", "test-gateway.game-portal.example", "localhost"];

    private readonly WebApplication _app;

    private StandIn(WebApplication app, X509Certificate2 certificate, DataFolder data, GameServer game, Gateway gateway)
    {
        _app = app;
        Certificate = certificate;
        Data = data;
        Game = game;
        Gateway = gateway;
    }

    public X509Certificate2 Certificate { get; }
    public DataFolder Data { get; }
    public GameServer Game { get; }
    public Gateway Gateway { get; }
    public int Port { get; private set; }

    /// <summary>Starts on loopback; port 0 picks a free one.</summary>
    public static async Task<StandIn> StartAsync(string dataFolder, int port = 0)
    {
        var certificate = MakeCertificate();
        var data = new DataFolder(dataFolder);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(options =>
            options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        var game = new GameServer();
        var standIn = new StandIn(app, certificate, data, game, new Gateway(data, game));
        app.UseWebSockets();
        Portal.Map(app, data);
        standIn.Gateway.Map(app);
        TestChannel.Map(app, data, standIn.Gateway);
        await app.StartAsync();
        standIn.Port = new Uri(app.Urls.First()).Port;
        return standIn;
    }

    /// <summary>
    /// An HttpClient that reaches every host of <see cref="Hosts" /> at this stand-in and trusts
    /// its certificate; it follows no redirect, like the launcher's own.
    /// </summary>
    public HttpClient CreateClient() => new(CreateHandler()) { Timeout = TimeSpan.FromSeconds(30) };

    public SocketsHttpHandler CreateHandler() => new()
    {
        AllowAutoRedirect = false,
        ConnectCallback = async (context, token) =>
        {
            if (!Hosts.Contains(context.DnsEndPoint.Host, StringComparer.OrdinalIgnoreCase))
                throw new HttpRequestException("The stand-in does not serve " + context.DnsEndPoint.Host);
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(IPAddress.Loopback, Port, token);
            return new NetworkStream(socket, ownsSocket: true);
        },
        SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = Trusts },
    };

    /// <summary>True only for this stand-in's own certificate.</summary>
    public bool Trusts(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
        => certificate is not null && certificate.GetCertHashString() == Certificate.GetCertHashString();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        Game.Dispose();
        Certificate.Dispose();
    }

    private static X509Certificate2 MakeCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Brararia stand-in", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        foreach (var host in Hosts) names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }
}
