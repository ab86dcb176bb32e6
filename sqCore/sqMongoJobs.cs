/*
 * Wraps single MongoDB operations as job objects built with a database and a collection name.
 * executeJob opens a fresh connection, does one find or one insert, replace or delete, and
 * disconnects in a finally block even when the operation throws. The query job keeps the found
 * documents in QueryResult, so getResult gives null until executeJob has run.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System.Collections.Generic;

namespace sqCore
{
	public class sqQueryTreeResult<T>
	{
		public List<T> Params { get; set; }
	}

	public class sqMongoQueryJob<T>
	{
		public sqDB DB { get; set; }
		public string CollectionName { get; set; }
		public QueryDocument Query { get; set; }
		public sqQueryTreeResult<T> QueryResult { get; set; }

		public sqMongoQueryJob(sqDB DB, string CollectionName, QueryDocument Query = null)
		{
			this.DB = DB;
			this.CollectionName = CollectionName;
			this.Query = Query;
		}

		public void executeJob(int queryLimit = 0, string[] sortingParams = null, sqHelpper.SortType sort = sqHelpper.SortType.Ascending)
		{
			var Sorting = new BsonDocument();
			// Every field gets 1 for Ascending and -1 otherwise; no fields means an empty sort.
			foreach (var Param in sortingParams ?? new string[0]) Sorting.Add(Param, sort == sqHelpper.SortType.Ascending ? 1 : -1);
			var Connection = DB.makeMongoConnection();
			try
			{
				// A null Query matches all documents, and a limit of 0 means no limit.
				var Found = Connection.GetCollection<T>(CollectionName).Find(Query ?? new QueryDocument()).Sort(Sorting).Limit(queryLimit);
				QueryResult = new sqQueryTreeResult<T> { Params = Found.ToList() };
			}
			finally
			{
				Connection.Server.Disconnect();
			}
		}

		public object getResult()
		{
			return QueryResult;
		}
	}

	public class sqMongoNonQueryJob
	{
		public sqDB DB { get; set; }
		public sqHelpper.MongoCommand Command { get; set; }
		public string CollectionName { get; set; }
		public QueryDocument Query { get; set; }
		public object Object { get; set; }

		public sqMongoNonQueryJob(sqDB DB, sqHelpper.MongoCommand Command, string CollectionName, QueryDocument Query = null, object Object = null)
		{
			this.DB = DB;
			this.Command = Command;
			this.CollectionName = CollectionName;
			this.Query = Query;
			this.Object = Object;
		}

		public void executeJob<T>()
		{
			var Connection = DB.makeMongoConnection();
			try
			{
				var Collection = Connection.GetCollection<T>(CollectionName);
				// Object must be a T; any command other than Insert and Change deletes one
				// document matching Query.
				if (Command == sqHelpper.MongoCommand.Insert) Collection.InsertOne((T)Object);
				else if (Command == sqHelpper.MongoCommand.Change) Collection.ReplaceOne(Query, (T)Object);
				else Collection.DeleteOne(Query);
			}
			finally
			{
				Connection.Server.Disconnect();
			}
		}
	}
}
