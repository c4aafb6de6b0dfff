// Stand-in for SQL Server: the TCP listener and one TDS 7.4 connection per client (pre-login without
// encryption, login, SQL batches, sp_executesql RPCs, transaction manager requests, attention, reset).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn.Tds;

public sealed class TdsServer(ISqlEngine engine, int port)
{
    private int _nextSpid = 50;

    public async Task RunAsync(CancellationToken ct)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
        while (!ct.IsCancellationRequested)
        {
            var client = await listener.AcceptTcpClientAsync(ct);
            client.NoDelay = true;
            var connection = new TdsConnection(client, engine, (ushort)Interlocked.Increment(ref _nextSpid));
            _ = Task.Run(connection.RunAsync, CancellationToken.None);
        }
    }
}

internal sealed class TdsConnection(TcpClient client, ISqlEngine engine, ushort spid)
{
    // Packet types (MS-TDS 2.2.3.1.1).
    private const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
    private const byte StatusEom = 0x01, StatusResetConnection = 0x08, StatusResetConnectionSkipTran = 0x10;

    private sealed record Message(byte Type, byte Status, byte[] Data);

    private static long s_nextTransactionId;
    private readonly NetworkStream _stream = client.GetStream();
    private int _packetSize = 4096;
    private ISqlSession? _session;
    private long _transactionId; // the descriptor the client sends back; 0 outside a transaction

    public async Task RunAsync()
    {
        try
        {
            var preLogin = await ReadMessageAsync();
            if (preLogin?.Type != PreLogin) return;
            await SendAsync(PreLoginResponse());

            var login = await ReadMessageAsync();
            if (login?.Type != Login7) return;
            await LoginAsync(login.Data);

            Task<Message?> next = ReadMessageAsync();
            while (await next is { } request)
            {
                if (request.Type == Attention)
                {
                    next = ReadMessageAsync();
                    await SendAttentionAckAsync(null);
                    continue;
                }
                using var cancel = new CancellationTokenSource();
                var work = HandleAsync(request, cancel.Token);
                next = ReadMessageAsync();
                bool attention = false;
                while (!work.IsCompleted)
                {
                    if (await Task.WhenAny(work, next) != next) break;
                    var arrived = await next;
                    if (arrived?.Type == Attention)
                    {
                        attention = true;
                        cancel.Cancel();
                        next = ReadMessageAsync();
                    }
                    else
                    {
                        // Closed, or a request before this one was answered: finish this one first.
                        if (arrived == null) cancel.Cancel();
                        next = Task.FromResult(arrived);
                        break;
                    }
                }
                var (response, cancelled) = await work;
                if (!cancelled) await SendAsync(response);
                if (attention) await SendAttentionAckAsync(cancelled ? response : null);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or EndOfStreamException or ObjectDisposedException)
        {
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"spid {spid}: {e}");
        }
        finally
        {
            if (_session != null)
            {
                try { await _session.DisposeAsync(); } catch (Exception e) { Console.Error.WriteLine($"spid {spid}: {e.Message}"); }
            }
            client.Dispose();
        }
    }

    // ---- packets ----

    private async Task<Message?> ReadMessageAsync()
    {
        var header = new byte[8];
        var data = new MemoryStream();
        byte type = 0, status = 0;
        bool first = true;
        while (true)
        {
            int got = 0;
            while (got < header.Length)
            {
                int n = await _stream.ReadAsync(header.AsMemory(got));
                if (n == 0)
                {
                    if (got == 0 && first) return null;
                    throw new EndOfStreamException();
                }
                got += n;
            }
            int length = header[2] << 8 | header[3];
            var body = new byte[length - 8];
            await _stream.ReadExactlyAsync(body);
            if (first) { type = header[0]; status = header[1]; first = false; }
            data.Write(body);
            if ((header[1] & StatusEom) != 0) return new Message(type, status, data.ToArray());
        }
    }

    private async Task SendAsync(TokenWriter tokens)
    {
        var payload = tokens.ToArray();
        int chunk = _packetSize - 8, offset = 0;
        byte packetId = 1;
        var output = new MemoryStream(payload.Length + (payload.Length / chunk + 1) * 8);
        do
        {
            int n = Math.Min(chunk, payload.Length - offset);
            bool last = offset + n >= payload.Length;
            int length = n + 8;
            output.Write([Reply, last ? StatusEom : (byte)0, (byte)(length >> 8), (byte)length,
                (byte)(spid >> 8), (byte)spid, packetId++, 0]);
            output.Write(payload, offset, n);
            offset += n;
        } while (offset < payload.Length);
        await _stream.WriteAsync(output.GetBuffer().AsMemory(0, (int)output.Length));
        await _stream.FlushAsync();
    }

    private Task SendAttentionAckAsync(TokenWriter? before)
    {
        var tokens = before ?? new TokenWriter();
        tokens.Done(TokenWriter.DoneToken, TokenWriter.DoneAttn, 0, 0);
        return SendAsync(tokens);
    }

    // ---- pre-login and login ----

    private static TokenWriter PreLoginResponse()
    {
        // Options VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT, THREADID, MARS; then their data.
        byte[][] values = [[16, 0, 0x03, 0xE8, 0, 0], [2], [0], [], [0]];
        var w = new TokenWriter();
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            w.U8((byte)i);
            w.U16BigEndian((ushort)offset);
            w.U16BigEndian((ushort)values[i].Length);
            offset += values[i].Length;
        }
        w.U8(0xFF);
        foreach (var v in values) w.Bytes(v);
        return w;
    }

    private async Task LoginAsync(byte[] login)
    {
        var r = new TdsReader(login);
        r.Seek(8);
        int requested = r.I32();
        r.Seek(68);
        int dbOffset = r.U16(), dbLength = r.U16();
        r.Seek(dbOffset);
        string database = dbLength > 0 ? r.UnicodeChars(dbLength) : "master";
        int packetSize = requested is >= 512 and <= 32767 ? requested : 4096;

        var w = new TokenWriter();
        try
        {
            _session = await engine.OpenSessionAsync(CancellationToken.None);
        }
        catch (Exception e)
        {
            w.Error(18456, 1, 14, $"Login failed: {e.Message}");
            w.Done(TokenWriter.DoneToken, TokenWriter.DoneError, 0, 0);
            await SendAsync(w);
            throw new IOException("login failed", e);
        }
        w.EnvChangeString(1, database, "master");
        w.EnvChangeBytes(7, TokenWriter.Collation, []);
        w.EnvChangeString(2, "us_english", "");
        w.LoginAck();
        w.EnvChangeString(4, packetSize.ToString(), _packetSize.ToString());
        w.Done(TokenWriter.DoneToken, 0, 0, 0);
        await SendAsync(w);
        _packetSize = packetSize;
    }

    // ---- requests ----

    /// <summary>Runs one request; returns its response tokens and whether it was cut short by an attention.</summary>
    private async Task<(TokenWriter Tokens, bool Cancelled)> HandleAsync(Message request, CancellationToken ct)
    {
        await Task.Yield();
        var session = _session!;
        var w = new TokenWriter();
        bool error = false;
        try
        {
            if ((request.Status & (StatusResetConnection | StatusResetConnectionSkipTran)) != 0 &&
                ((request.Status & StatusResetConnection) != 0 || !session.InTransaction))
            {
                await session.ResetAsync(ct);
                SyncTransaction(w, rolledBack: true);
                w.EnvChangeBytes(18, [], []);
            }
            var r = new TdsReader(request.Data);
            if (request.Type is SqlBatch or Rpc or TransactionManager) r.SkipAllHeaders();
            switch (request.Type)
            {
                case SqlBatch:
                    error = WriteItems(w, await session.ExecuteAsync(r.UnicodeRest(), [], ct), inProc: false);
                    SyncTransaction(w, error);
                    w.Done(TokenWriter.DoneToken, error ? TokenWriter.DoneError : (ushort)0, 0, 0);
                    break;
                case Rpc:
                    error = await RunRpcAsync(w, r, session, ct);
                    break;
                case TransactionManager:
                    await RunTransactionRequestAsync(w, r, session, ct);
                    w.Done(TokenWriter.DoneToken, 0, 0, 0);
                    break;
                default:
                    throw new NotSupportedException($"TDS packet type {request.Type} is not supported by the stand-in");
            }
            return (w, false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            var tokens = new TokenWriter();
            SyncTransaction(tokens, rolledBack: true);
            return (tokens, true);
        }
        catch (Exception e)
        {
            var tokens = new TokenWriter();
            tokens.Error(50000, 1, 16, e.Message);
            SyncTransaction(tokens, rolledBack: true);
            tokens.Done(request.Type == Rpc ? TokenWriter.DoneProcToken : TokenWriter.DoneToken, TokenWriter.DoneError, 0, 0);
            return (tokens, false);
        }
    }

    private async Task<bool> RunRpcAsync(TokenWriter w, TdsReader r, ISqlSession session, CancellationToken ct)
    {
        bool error = false;
        while (true)
        {
            int nameLength = r.U16();
            string name = nameLength == 0xFFFF ? $"#{r.U16()}" : r.UnicodeChars(nameLength);
            r.U16(); // option flags
            var parameters = new List<SqlParam>();
            while (!r.End && r.Peek() is not (0x80 or 0xFE or 0xFF)) parameters.Add(r.Param());

            if (name is not ("#10" or "sp_executesql" or "sys.sp_executesql" or "dbo.sp_executesql") || parameters.Count == 0)
                throw new NotSupportedException($"RPC {name} is not supported by the stand-in (only sp_executesql)");
            var statement = parameters[0].Value as string ?? "";
            var items = await session.ExecuteAsync(statement, parameters.Skip(2).ToList(), ct);
            error |= WriteItems(w, items, inProc: true);
            SyncTransaction(w, error);
            w.ReturnStatus(0);
            bool more = !r.End;
            w.Done(TokenWriter.DoneProcToken, (ushort)((error ? TokenWriter.DoneError : 0) | (more ? TokenWriter.DoneMore : 0)), 0, 0);
            if (!more) return error;
            r.U8(); // batch separator between RPCs
        }
    }

    private async Task RunTransactionRequestAsync(TokenWriter w, TdsReader r, ISqlSession session, CancellationToken ct)
    {
        int requestType = r.U16();
        switch (requestType)
        {
            case 5: // TM_BEGIN_XACT: isolation level, name
                r.U8();
                r.UnicodeChars(r.U8());
                await session.BeginTransactionAsync(ct);
                SyncTransaction(w, false);
                break;
            case 7: // TM_COMMIT_XACT: name, flags (fBeginXact)
            case 8: // TM_ROLLBACK_XACT
                r.UnicodeChars(r.U8());
                byte flags = r.End ? (byte)0 : r.U8();
                if (requestType == 7) await session.CommitAsync(ct); else await session.RollbackAsync(ct);
                SyncTransaction(w, requestType == 8);
                if ((flags & 1) != 0)
                {
                    if (!r.End) { r.U8(); r.UnicodeChars(r.U8()); }
                    await session.BeginTransactionAsync(ct);
                    SyncTransaction(w, false);
                }
                break;
            default:
                throw new NotSupportedException($"transaction manager request {requestType} is not supported by the stand-in");
        }
    }

    /// <summary>Sends ENVCHANGE begin/commit/rollback when the session's transaction state moved.</summary>
    private void SyncTransaction(TokenWriter w, bool rolledBack)
    {
        bool open = _session!.InTransaction;
        if (open && _transactionId == 0)
        {
            _transactionId = Interlocked.Increment(ref s_nextTransactionId);
            w.EnvChangeBytes(8, BitConverter.GetBytes(_transactionId), []);
        }
        else if (!open && _transactionId != 0)
        {
            w.EnvChangeBytes(rolledBack ? (byte)10 : (byte)9, [], BitConverter.GetBytes(_transactionId));
            _transactionId = 0;
        }
    }

    /// <summary>Writes result sets, row counts and errors; returns true when an error was written.</summary>
    private static bool WriteItems(TokenWriter w, IReadOnlyList<BatchItem> items, bool inProc)
    {
        byte done = inProc ? TokenWriter.DoneInProcToken : TokenWriter.DoneToken;
        bool error = false;
        for (int i = 0; i < items.Count; i++)
        {
            switch (items[i])
            {
                case ResultSetItem rs:
                    w.ResultSet(rs);
                    // A row count right after a result set is that SELECT's count (not rows affected).
                    if (i + 1 < items.Count && items[i + 1] is RowCountItem selected)
                    {
                        w.Done(done, TokenWriter.DoneMore | TokenWriter.DoneCount, TokenWriter.CmdSelect, selected.Count);
                        i++;
                    }
                    else w.Done(done, TokenWriter.DoneMore, TokenWriter.CmdSelect, 0);
                    break;
                case RowCountItem rc:
                    w.Done(done, TokenWriter.DoneMore | TokenWriter.DoneCount, TokenWriter.CmdDml, rc.Count);
                    break;
                case ErrorItem e:
                    w.Error(e.Number, e.State, e.Class, e.Message);
                    w.Done(done, TokenWriter.DoneMore | TokenWriter.DoneError, 0, 0);
                    error = true;
                    break;
            }
        }
        return error;
    }
}
