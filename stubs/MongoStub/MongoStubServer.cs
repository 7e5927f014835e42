// A stand-in for a MongoDB server: it speaks the wire protocol that MongoDB.Driver uses (the OP_QUERY
// handshake, then OP_MSG) over TCP and keeps databases, collections and indexes in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStub
{
    public partial class MongoStubServer : IDisposable
    {
        const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

        readonly TcpListener _listener;
        readonly List<TcpClient> _clients = new List<TcpClient>();
        long _bytesIn, _bytesOut, _numRequests;
        int _requestSeq;

        /// <summary>
        /// Port 0 takes a free port; Port tells which once started.
        /// </summary>
        public MongoStubServer(string host = "127.0.0.1", int port = 0)
        {
            _listener = new TcpListener(IPAddress.Parse(host), port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closes the listener and every open client connection at once.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (var client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        public void Dispose() => Stop();

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            // Stop came between two accepts.
            catch (InvalidOperationException) { }
        }

        void Serve(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var header = new byte[16];
                while (true)
                {
                    stream.ReadExactly(header);
                    int length = BitConverter.ToInt32(header, 0);
                    int requestId = BitConverter.ToInt32(header, 4);
                    int opCode = BitConverter.ToInt32(header, 12);
                    var body = new byte[length - 16];
                    stream.ReadExactly(body);
                    Interlocked.Add(ref _bytesIn, length);
                    Interlocked.Increment(ref _numRequests);

                    byte[] reply = opCode switch
                    {
                        OpQuery => AnswerQuery(body, requestId),
                        OpMsg => AnswerMsg(body, requestId),
                        _ => throw new InvalidDataException($"unsupported opCode {opCode}")
                    };
                    if (reply == null)
                        continue;
                    stream.Write(reply);
                    Interlocked.Add(ref _bytesOut, reply.Length);
                }
            }
            catch (Exception)
            {
                // The client closed the connection, or Stop did.
            }
            finally
            {
                lock (_clients)
                    _clients.Remove(client);
                client.Close();
            }
        }

        /// <summary>
        /// OP_QUERY: flags, full collection name, skip, return count, query; answered with OP_REPLY.
        /// </summary>
        byte[] AnswerQuery(byte[] body, int requestId)
        {
            int nameEnd = Array.IndexOf(body, (byte)0, 4);
            string ns = Encoding.UTF8.GetString(body, 4, nameEnd - 4);
            var query = ReadDocument(body, nameEnd + 9);
            if (query.Contains("$query"))
                query = query["$query"].AsBsonDocument;
            // Any command is run from an OP_QUERY in this stub, while a server of the 6.0 version
            // that buildInfo reports accepts OP_QUERY only for the hello and isMaster handshake.
            var reply = Execute(query, ns.Substring(0, ns.IndexOf('.')));
            return Frame(OpReply, requestId, w =>
            {
                w.Write(0);     // response flags
                w.Write(0L);    // cursor id
                w.Write(0);     // starting from
                w.Write(1);     // number returned
                w.Write(reply);
            });
        }

        /// <summary>
        /// OP_MSG: flag bits, a kind-0 body and kind-1 document sequences, which join the body as
        /// arrays under their identifiers; an optional trailing checksum.
        /// </summary>
        byte[] AnswerMsg(byte[] body, int requestId)
        {
            uint flags = BitConverter.ToUInt32(body, 0);
            int end = body.Length - ((flags & 1) != 0 ? 4 : 0);
            BsonDocument command = null;
            var sequences = new List<BsonElement>();
            for (int pos = 4; pos < end;)
            {
                byte kind = body[pos++];
                int size = BitConverter.ToInt32(body, pos);
                if (kind == 0)
                {
                    command = ReadDocument(body, pos);
                }
                else
                {
                    int nameEnd = Array.IndexOf(body, (byte)0, pos + 4);
                    var documents = new BsonArray();
                    for (int p = nameEnd + 1; p < pos + size; p += BitConverter.ToInt32(body, p))
                        documents.Add(ReadDocument(body, p));
                    sequences.Add(new BsonElement(Encoding.UTF8.GetString(body, pos + 4, nameEnd - pos - 4), documents));
                }
                pos += size;
            }
            command.AddRange(sequences);
            var reply = Execute(command, command["$db"].AsString);
            // moreToCome: the client expects no answer.
            if ((flags & 2) != 0)
                return null;
            return Frame(OpMsg, requestId, w =>
            {
                w.Write(0);         // flag bits
                w.Write((byte)0);   // section kind 0
                w.Write(reply);
            });
        }

        static BsonDocument ReadDocument(byte[] buffer, int offset)
        {
            using var stream = new MemoryStream(buffer, offset, BitConverter.ToInt32(buffer, offset));
            return BsonSerializer.Deserialize<BsonDocument>(stream);
        }

        byte[] Frame(int opCode, int responseTo, Action<BinaryWriter> writeBody)
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            writer.Write(0);
            writer.Write(Interlocked.Increment(ref _requestSeq));
            writer.Write(responseTo);
            writer.Write(opCode);
            writeBody(writer);
            writer.Flush();
            buffer.Position = 0;
            writer.Write((int)buffer.Length);
            writer.Flush();
            return buffer.ToArray();
        }
    }
}
