// Stands in for SQL Server so that the Readiness report library can run here: it speaks the part of TDS 7.4
// that System.Data.SqlClient uses (PRELOGIN without encryption, LOGIN7, SQL batches, RPC, transaction requests)
// and hands every statement to SqlExecutor, which keeps each database in one SQLite file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    /// <summary>
    /// Listens on 127.0.0.1 and serves each client connection in a session of its own
    /// </summary>
    public sealed class TdsServer : IDisposable
    {
        private readonly TcpListener _listener;

        public TdsServer(string folder, int port)
        {
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            SqlExecutor.CreateDatabaseFile(Folder, "master");
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// Folder that holds one SQLite file per database
        /// </summary>
        public string Folder { get; }

        /// <summary>
        /// Port the server listens on
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptClients);
        }

        public void Dispose() => _listener.Stop();

        private async Task AcceptClients()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                new Thread(() => new TdsSession(Folder, client).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// One client connection: reads TDS messages and answers them
    /// </summary>
    internal sealed class TdsSession
    {
        private const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const ushort ProcIdExecuteSql = 10;

        private static long _lastTransactionId;

        private readonly string _folder;
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private SqlExecutor _executor;
        private byte[] _transactionId;
        private int _packetSize = 4096;

        public TdsSession(string folder, TcpClient client)
        {
            _folder = folder;
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (ReadMessage(out var type, out var resetConnection, out var payload))
                {
                    var reply = new TdsWriter();
                    if (resetConnection)
                    {
                        // A reset rolls back only the open transaction; SQL Server's reset also
                        // drops temporary tables and restores session settings.
                        EndTransaction(commit: false, reply);
                        reply.EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>());
                    }

                    bool keepOpen;
                    try
                    {
                        keepOpen = Answer(type, new TdsReader(payload), reply);
                    }
                    catch (Exception error) when (error is not IOException)
                    {
                        reply = new TdsWriter();
                        reply.Error(50000, error.Message);
                        reply.Done(0xFD, DoneError, 0, 0);
                        keepOpen = true;
                    }

                    Send(reply);
                    if (!keepOpen)
                    {
                        return;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _executor?.Dispose();
                _client.Dispose();
            }
        }

        /// <summary>
        /// Writes the answer to one message; false when the connection has to close after it
        /// </summary>
        private bool Answer(byte type, TdsReader request, TdsWriter reply)
        {
            switch (type)
            {
                case PreLogin:
                    // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
                    reply.Bytes(0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF);
                    reply.Bytes(13, 0, 0x10, 0x00, 0, 0, 2, 0, 0);
                    return true;
                case Login7:
                    return Login(request, reply);
                case SqlBatch:
                    request.SkipAllHeaders();
                    Execute(request.Unicode(request.Remaining / 2), new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), reply, inProcedure: false);
                    return true;
                case Rpc:
                    ExecuteRpc(request, reply);
                    return true;
                case TransactionManager:
                    request.SkipAllHeaders();
                    var requestType = request.UShort();
                    // Request types other than 5, 7 and 8 get a plain DONE and change nothing,
                    // where SQL Server also serves save points and distributed transactions.
                    if (requestType == 5)
                    {
                        Run(reply, () => _executor.BeginTransaction());
                        _transactionId = BitConverter.GetBytes(Interlocked.Increment(ref _lastTransactionId));
                        reply.EnvChange(8, _transactionId, Array.Empty<byte>());
                    }
                    else if (requestType == 7 || requestType == 8)
                    {
                        EndTransaction(commit: requestType == 7, reply);
                    }

                    reply.Done(0xFD, 0, 0, 0);
                    return true;
                // Nothing is cancelled: requests are read and answered one at a time on this
                // thread, so an attention arrives only after the previous reply was sent.
                case Attention:
                    reply.Done(0xFD, DoneAttention, 0, 0);
                    return true;
                default:
                    reply.Error(50000, $"The SQL Server stand-in does not serve TDS messages of type {type}");
                    reply.Done(0xFD, DoneError, 0, 0);
                    return false;
            }
        }

        private bool Login(TdsReader request, TdsWriter reply)
        {
            var login = request.Rest();
            _packetSize = Math.Clamp(BitConverter.ToInt32(login, 8), 512, 32767);
            string Field(int index) => Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 36 + (4 * index)), 2 * BitConverter.ToUInt16(login, 38 + (4 * index)));
            // The password in LOGIN7 is never read, so any user and password open an existing
            // database, where SQL Server authenticates the login.
            var user = Field(1);
            var database = Field(8);
            // An empty database name opens master, not the login's default database as SQL Server
            // does.
            database = database.Length == 0 ? "master" : database;

            if (!SqlExecutor.DatabaseExists(_folder, database))
            {
                reply.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", errorClass: 11);
                reply.Error(18456, $"Login failed for user '{user}'.", errorClass: 14);
                reply.Done(0xFD, DoneError, 0, 0);
                return false;
            }

            _executor = new SqlExecutor(_folder, database);
            reply.EnvChange(1, TdsWriter.BVarChar(database), TdsWriter.BVarChar("master"));
            reply.EnvChange(7, TdsWriter.Collation, Array.Empty<byte>());
            reply.EnvChange(4, TdsWriter.BVarChar(_packetSize.ToString()), TdsWriter.BVarChar("4096"));
            var programName = "SQL Server stand-in";
            reply.Byte(0xAD);
            reply.UShort((ushort)(10 + (2 * programName.Length)));
            reply.Bytes(1, 0x74, 0x00, 0x00, 0x04);
            reply.Bytes(TdsWriter.BVarChar(programName));
            reply.Bytes(13, 0, 0x10, 0x00);
            reply.Done(0xFD, 0, 0, 0);
            return true;
        }

        private void ExecuteRpc(TdsReader request, TdsWriter reply)
        {
            request.SkipAllHeaders();
            var nameLength = request.UShort();
            var procedure = nameLength == 0xFFFF ? (request.UShort() == ProcIdExecuteSql ? "sp_executesql" : "?") : request.Unicode(nameLength);
            request.UShort();

            var values = new List<KeyValuePair<string, object>>();
            while (request.Remaining > 0)
            {
                var name = request.Unicode(request.Byte());
                // Parameter status flags are skipped, so an output parameter's value is never sent
                // back, unlike SQL Server, which returns RETURNVALUE tokens.
                request.Byte();
                values.Add(new KeyValuePair<string, object>(name, request.TypedValue()));
            }

            // Only sp_executesql can be called; any other procedure name or id gets error 2812,
            // where SQL Server runs it.
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
            {
                reply.Error(2812, $"Could not find stored procedure '{procedure}'.");
                reply.Done(0xFE, DoneError, 0, 0);
                return;
            }

            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var i = 2; i < values.Count; i++)
            {
                parameters[values[i].Key] = values[i].Value;
            }

            Execute((string)values[0].Value, parameters, reply, inProcedure: true);
        }

        /// <summary>
        /// Runs a batch and writes each statement's result set and DONE token, or the error that stopped it
        /// </summary>
        private void Execute(string sql, Dictionary<string, object> parameters, TdsWriter reply, bool inProcedure)
        {
            var done = inProcedure ? (byte)0xFF : (byte)0xFD;
            var failed = !Run(reply, () =>
            {
                foreach (var result in _executor.Execute(sql, parameters))
                {
                    if (result.Columns != null)
                    {
                        reply.Result(result.Columns, result.Rows);
                    }

                    reply.Done(done, (ushort)(DoneMore | DoneCount), result.Command, result.RowCount);
                }
            });

            if (inProcedure)
            {
                reply.Byte(0x79);
                reply.Int(failed ? -6 : 0);
                reply.Done(0xFE, failed ? DoneError : (ushort)0, 0, 0);
            }
            else
            {
                reply.Done(0xFD, failed ? DoneError : (ushort)0, 0, 0);
            }
        }

        /// <summary>
        /// Runs an action, turning its failure into an ERROR token; false when it failed
        /// </summary>
        private static bool Run(TdsWriter reply, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (SqlStandInException error)
            {
                reply.Error(error.Number, error.Message);
            }
            catch (Exception error)
            {
                reply.Error(50000, error.Message);
            }

            return false;
        }

        private void EndTransaction(bool commit, TdsWriter reply)
        {
            if (_transactionId == null)
            {
                return;
            }

            Run(reply, () => _executor.EndTransaction(commit));
            reply.EnvChange(commit ? (byte)9 : (byte)10, Array.Empty<byte>(), _transactionId);
            _transactionId = null;
        }

        private bool ReadMessage(out byte type, out bool resetConnection, out byte[] payload)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            resetConnection = false;
            byte status;
            do
            {
                if (!ReadExactly(header))
                {
                    payload = null;
                    return false;
                }

                type = header[0];
                status = header[1];
                resetConnection |= (status & 0x08) != 0;
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body))
                {
                    payload = null;
                    return false;
                }

                message.Write(body);
            }
            while ((status & 0x01) == 0);

            payload = message.ToArray();
            return true;
        }

        private bool ReadExactly(byte[] buffer)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                var count = _stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }

                read += count;
            }

            return true;
        }

        private void Send(TdsWriter reply)
        {
            var data = reply.ToArray();
            var offset = 0;
            byte packetId = 1;
            do
            {
                var length = Math.Min(_packetSize - 8, data.Length - offset);
                var last = offset + length == data.Length;
                // The SPID field of each packet header is 0, where SQL Server puts the session's
                // process id there.
                _stream.Write(new byte[] { Reply, last ? (byte)1 : (byte)0, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                _stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }
    }
}
