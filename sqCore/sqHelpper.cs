/*
 * Holds the enums shared by the core classes and turns a task into indented JSON text.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace sqCore
{
	public static class sqHelpper
	{
		public enum SortType { Ascending, Dicending }

		public enum MongoCommand { Insert, Change, Remove }

		public enum NextType { Hour, Day, Week, Month }

		public enum DBType { Mongo, PostgreSql }

		public static string GetTaskJsonPreaty(sqTask Task)
		{
			return Task.ToJson(new JsonWriterSettings { Indent = true });
		}
	}
}
