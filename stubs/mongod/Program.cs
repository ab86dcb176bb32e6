// Stand-in MongoDB server for machines where no mongod can be had. It listens on 127.0.0.1, keeps its databases
// in memory (--dbpath is accepted and not used), and answers what MongoDB.Driver sends: the OP_QUERY handshake,
// then OP_MSG for hello, ping, find, insert, update (replacement), delete, endSessions and killCursors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

int Port = 27017, ConnectionCount = 0, MessageCount = 0;
for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "--port") Port = int.Parse(args[i + 1]);
var Collections = new Dictionary<string, List<BsonDocument>>();
var Listener = new TcpListener(IPAddress.Loopback, Port);
Listener.Start();
Console.WriteLine($"mongod stand-in listening on 127.0.0.1:{Port}");
while (true)
{
	var Client = await Listener.AcceptTcpClientAsync();
	int ConnectionId = Interlocked.Increment(ref ConnectionCount);
	_ = Task.Run(() => Serve(Client, ConnectionId));
}

async Task Serve(TcpClient Client, int ConnectionId)
{
	using (Client)
	{
		var Stream = Client.GetStream();
		try
		{
			while (true)
			{
				var Header = new byte[16];
				await Stream.ReadExactlyAsync(Header);
				int RequestId = BitConverter.ToInt32(Header, 4), OpCode = BitConverter.ToInt32(Header, 12);
				var Body = new byte[BitConverter.ToInt32(Header, 0) - 16];
				await Stream.ReadExactlyAsync(Body);
				var Payload = new BinaryWriter(new MemoryStream());
				if (OpCode == 2013)
				{
					int Flags = BitConverter.ToInt32(Body, 0), Position = 4, End = Body.Length - ((Flags & 1) != 0 ? 4 : 0);
					var Command = new BsonDocument();
					var Sequences = new BsonDocument();
					while (Position < End)
					{
						if (Body[Position++] == 0)
						{
							Command = ReadDocument(Body, ref Position);
							continue;
						}
						int SectionEnd = Position + BitConverter.ToInt32(Body, Position);
						Position += 4;
						int NameEnd = Array.IndexOf(Body, (byte)0, Position);
						string Identifier = System.Text.Encoding.UTF8.GetString(Body, Position, NameEnd - Position);
						Position = NameEnd + 1;
						var Documents = new BsonArray();
						while (Position < SectionEnd) Documents.Add(ReadDocument(Body, ref Position));
						Sequences[Identifier] = Documents;
					}
					Command.Merge(Sequences);
					Payload.Write(0);
					Payload.Write((byte)0);
					Payload.Write(Run(Command, ConnectionId).ToBson());
				}
				else if (OpCode == 2004)
				{
					int Position = Array.IndexOf(Body, (byte)0, 4) + 9;
					var Command = ReadDocument(Body, ref Position);
					if (Command.Contains("$query")) Command = Command["$query"].AsBsonDocument;
					Payload.Write(0);
					Payload.Write(0L);
					Payload.Write(0);
					Payload.Write(1);
					Payload.Write(Run(Command, ConnectionId).ToBson());
				}
				else return;
				var Bytes = ((MemoryStream)Payload.BaseStream).ToArray();
				var Message = new BinaryWriter(new MemoryStream());
				Message.Write(16 + Bytes.Length);
				Message.Write(Interlocked.Increment(ref MessageCount));
				Message.Write(RequestId);
				Message.Write(OpCode == 2013 ? 2013 : 1);
				Message.Write(Bytes);
				await Stream.WriteAsync(((MemoryStream)Message.BaseStream).ToArray());
			}
		}
		catch (EndOfStreamException) { }
		catch (IOException) { }
	}
}

BsonDocument ReadDocument(byte[] Body, ref int Position)
{
	int Size = BitConverter.ToInt32(Body, Position);
	var Document = BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(Body, Position, Size));
	Position += Size;
	return Document;
}

// Only exact equality on top-level fields is checked, unlike mongod: operators such as $gt and
// dotted paths are compared as plain field names and values.
bool Matches(BsonDocument Document, BsonValue Filter) =>
	Filter.AsBsonDocument.All(x => Document.TryGetValue(x.Name, out var Value) && Value.Equals(x.Value));

BsonDocument Run(BsonDocument Command, int ConnectionId)
{
	string Name = Command.GetElement(0).Name;
	lock (Collections)
	{
		try
		{
			string Key = $"{Command.GetValue("$db", "admin")}.{Command[0]}";
			if (!Collections.TryGetValue(Key, out var Documents)) Documents = new List<BsonDocument>();
			switch (Name)
			{
				case "hello":
				case "isMaster":
				case "ismaster":
					// The reply is fixed and always claims a writable primary, whatever mongod
					// would report for its own setup.
					return new BsonDocument { { "helloOk", true }, { "isWritablePrimary", true }, { "ismaster", true }, { "maxBsonObjectSize", 16777216 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow }, { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "connectionId", ConnectionId }, { "ok", 1.0 } };
				case "ping":
				case "endSessions":
				case "killCursors":
					return new BsonDocument("ok", 1.0);
				case "find":
					var Found = Documents.Where(x => Matches(x, Command.GetValue("filter", new BsonDocument())));
					var Sort = Command.GetValue("sort", new BsonDocument()).AsBsonDocument;
					Found = Found.OrderBy(x => x, Comparer<BsonDocument>.Create((a, b) => Sort.Select(x => x.Value.ToInt32() * a.GetValue(x.Name, BsonNull.Value).CompareTo(b.GetValue(x.Name, BsonNull.Value))).FirstOrDefault(x => x != 0)));
					int Limit = Math.Abs(Command.GetValue("limit", 0).ToInt32());
					if (Limit > 0) Found = Found.Take(Limit);
					// All matches go in the first batch with cursor id 0, while mongod returns
					// large results over several batches.
					return new BsonDocument { { "cursor", new BsonDocument { { "firstBatch", new BsonArray(Found) }, { "id", 0L }, { "ns", Key } } }, { "ok", 1.0 } };
				case "insert":
					foreach (BsonDocument Document in Command["documents"].AsBsonArray)
					{
						// A duplicate _id is stored again instead of being rejected as mongod
						// does.
						if (!Document.Contains("_id")) Document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
						Documents.Add(Document);
					}
					Collections[Key] = Documents;
					return new BsonDocument { { "n", Command["documents"].AsBsonArray.Count }, { "ok", 1.0 } };
				case "update":
					int Matched = 0;
					foreach (BsonDocument Update in Command["updates"].AsBsonArray)
					{
						int Index = Documents.FindIndex(x => Matches(x, Update["q"]));
						if (Index < 0) continue;
						// Each update replaces the first match whole, so operators such as $set
						// are stored as a plain document, and upsert and multi are ignored, unlike
						// mongod.
						Documents[Index] = Update["u"].AsBsonDocument.Set("_id", Documents[Index]["_id"]);
						Matched++;
					}
					return new BsonDocument { { "n", Matched }, { "nModified", Matched }, { "ok", 1.0 } };
				case "delete":
					int Deleted = 0;
					foreach (BsonDocument Delete in Command["deletes"].AsBsonArray)
					{
						if (Delete.GetValue("limit", 0).ToInt32() == 0)
						{
							Deleted += Documents.RemoveAll(x => Matches(x, Delete["q"]));
							continue;
						}
						int Index = Documents.FindIndex(x => Matches(x, Delete["q"]));
						if (Index < 0) continue;
						Documents.RemoveAt(Index);
						Deleted++;
					}
					return new BsonDocument { { "n", Deleted }, { "ok", 1.0 } };
				default:
					return new BsonDocument { { "ok", 0.0 }, { "errmsg", $"no such command: '{Name}'" }, { "code", 59 } };
			}
		}
		catch (Exception e)
		{
			// These errors carry no code, unlike the error replies of mongod.
			return new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message } };
		}
	}
}
