namespace Brararia.Launcher.Core;

/// <summary>
/// The broker's registered launchers and the games each one started, so an incoming loopback
/// connection can be matched to the launcher whose game owns it. Thread-safe.
/// </summary>
internal sealed class SharedRelaySessionRegistry
{
    private readonly object _sync = new();
    private readonly Dictionary<Guid, (SharedRelayProcessIdentity Launcher, HashSet<SharedRelayProcessIdentity> Games)> _sessions = [];

    /// <summary>The registered sessions.</summary>
    public int Count
    {
        get { lock (_sync) return _sessions.Count; }
    }

    public void Add(Guid peer, SharedRelayProcessIdentity launcher)
    {
        lock (_sync) _sessions.Add(peer, (launcher, []));
    }

    /// <summary>Records a game as this session's; one game belongs to one session only.</summary>
    public void AttachGame(Guid peer, SharedRelayProcessIdentity game)
    {
        lock (_sync)
        {
            if (_sessions.Any(session => session.Key != peer && session.Value.Games.Contains(game)))
                throw new InvalidOperationException("Game process is already owned.");
            if (!_sessions.TryGetValue(peer, out var session))
                throw new InvalidOperationException("Launcher authorization is no longer active.");
            session.Games.Add(game);
        }
    }

    public void DetachGame(Guid peer, SharedRelayProcessIdentity game)
    {
        lock (_sync)
            if (_sessions.TryGetValue(peer, out var session))
                session.Games.Remove(game);
    }

    public void Remove(Guid peer)
    {
        lock (_sync) _sessions.Remove(peer);
    }

    /// <summary>The session whose game is this process; null when none is.</summary>
    public Guid? Resolve(SharedRelayProcessIdentity? owner)
    {
        if (owner is null) return null;
        lock (_sync)
            foreach (var (peer, session) in _sessions)
                if (session.Games.Contains(owner))
                    return peer;
        return null;
    }
}

/// <summary>
/// Native launch tickets still to be revoked at the gateway. Each counts as a running client
/// until the gateway confirms its revocation. RetryAsync never throws: it runs inside catch
/// blocks and the health loop.
/// </summary>
internal sealed class NativeGrantRevocationQueue(AuthAdmissionClient admission, SignInResponse session)
{
    private readonly List<string> _tickets = [];
    private readonly SemaphoreSlim _retry = new(1, 1);

    public int Count
    {
        get { lock (_tickets) return _tickets.Count; }
    }

    public void Add(string ticket)
    {
        lock (_tickets)
            if (!_tickets.Contains(ticket))
                _tickets.Add(ticket);
    }

    /// <summary>Revokes every queued ticket once, one call at a time; failures stay queued.</summary>
    public async Task RetryAsync(CancellationToken token)
    {
        try
        {
            await _retry.WaitAsync(token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            string[] pending;
            lock (_tickets) pending = [.. _tickets];
            foreach (var ticket in pending)
            {
                try
                {
                    await admission.RevokeNativeLaunchGrantAsync(session, ticket, token);
                    lock (_tickets) _tickets.Remove(ticket);
                }
                catch (Exception)
                {
                    // The ticket stays queued and keeps its client slot until a later retry.
                }
            }
        }
        finally
        {
            _retry.Release();
        }
    }
}
