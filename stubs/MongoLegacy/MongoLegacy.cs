// Stand-in for the legacy MongoDB driver types (MongoDatabase, MongoServer, MongoServerState, QueryDocument),
// which no registry serves here: each hands its work on to MongoDB.Driver.
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver.Core.Clusters;

namespace MongoDB.Driver
{
	[BsonSerializer(typeof(QueryDocumentSerializer))]
	public class QueryDocument : BsonDocument
	{
	}

	/// <summary>
	/// Only Serialize is overridden, so deserializing a QueryDocument throws in this stub, unlike
	/// the legacy driver, where it reads like any BsonDocument.
	/// </summary>
	public class QueryDocumentSerializer : SerializerBase<QueryDocument>
	{
		public override void Serialize(BsonSerializationContext Context, BsonSerializationArgs Args, QueryDocument Value)
		{
			BsonDocumentSerializer.Instance.Serialize(Context, new BsonDocument(Value.Elements));
		}
	}

	public enum MongoServerState { Disconnected, Connecting, Connected }

	public class MongoServer
	{
		private readonly MongoClient Client;
		private bool IsDisposed;

		public MongoServer(string Url)
		{
			Client = new MongoClient(Url);
		}

		public MongoServerState State
		{
			get
			{
				return !IsDisposed && Client.Cluster.Description.State == ClusterState.Connected ? MongoServerState.Connected : MongoServerState.Disconnected;
			}
		}

		public MongoDatabase GetDatabase(string Name) => new MongoDatabase(this, Client.GetDatabase(Name));

		public void Disconnect()
		{
			IsDisposed = true;
			Client.Dispose();
		}
	}

	public class MongoDatabase
	{
		private readonly IMongoDatabase Database;

		public MongoDatabase(MongoServer Server, IMongoDatabase Database)
		{
			this.Server = Server;
			this.Database = Database;
		}

		public MongoServer Server { get; }

		public IMongoCollection<T> GetCollection<T>(string Name) => Database.GetCollection<T>(Name);

		public BsonDocument RunCommand(BsonDocument Command) => Database.RunCommand<BsonDocument>(Command);
	}
}
