/*
 * Prints each log entry that passes the debug check to the console, stores entries that name a
 * task as sqLog documents in the Logs collection of LogDB, and can pass the message to the
 * ShowMessage callback. The settings are static and shared by all callers, and a failed store is
 * only reported on the console, never to the caller.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace sqCore
{
	public class sqLog
	{
		public ObjectId Id { get; set; }
		[BsonDateTimeOptions(Kind = DateTimeKind.Local)]
		public DateTime Time { get; set; }
		public string TaskName { get; set; }
		public string LogMessage { get; set; }
		public string Params { get; set; }
		public int Level { get; set; }
		public bool IsError { get; set; }
	}

	public static class sqLogger
	{
		public static bool DebugMode;
		public static sqDB LogDB;
		public static Action<string> ShowMessage;

		public static void writeLog(string LogMessage, string TaskName = null, string Param = null, List<string> Params = null, int Level = 0, bool IsError = false, bool IsDebug = false, bool ShowToUser = false)
		{
			if (IsDebug && !DebugMode) return;
			var Log = new sqLog { Time = DateTime.Now, TaskName = TaskName, LogMessage = LogMessage, Level = Level, IsError = IsError };
			// Param comes first, then Params, with nulls dropped: "p1" and ["p2"] give "p1 | p2",
			// and no parameters give an empty string.
			Log.Params = string.Join(" | ", new[] { Param }.Concat(Params ?? new List<string>()).Where(x => x != null));
			Console.WriteLine($"{Log.Time:yyyy-MM-dd HH:mm:ss} {(IsError ? "ERROR" : "INFO")} {TaskName} {LogMessage} {Log.Params}");
			if (TaskName != null)
			{
				try
				{
					new sqMongoNonQueryJob(LogDB, sqHelpper.MongoCommand.Insert, "Logs", Object: Log).executeJob<sqLog>();
				}
				catch (Exception e)
				{
					Console.WriteLine($"The log was not saved in the Logs collection: {e.Message}");
				}
			}
			if (ShowToUser) ShowMessage?.Invoke(LogMessage);
		}
	}
}
