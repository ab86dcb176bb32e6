/*
 * Runs a scheduled export: runTask sends Query to the task's PostgreSQL database, writes a header
 * and the rows to a new CSV file under the shared FilesDirectory, sets IsOk and logs the outcome
 * under the task's name. NextRunTime and NextType form the schedule. next moves it past now after
 * a scheduled run, and nextToNow moves it to the last slot at or before now.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Npgsql;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace sqCore
{
	public class sqTask
	{
		public static string FilesDirectory;

		public ObjectId Id { get; set; }
		public string Name { get; set; }
		public sqDB DB { get; set; }
		public string Query { get; set; }
		public bool IsActive { get; set; }
		public bool IsOk { get; set; }
		[BsonDateTimeOptions(Kind = DateTimeKind.Local)]
		public DateTime NextRunTime { get; set; }
		public sqHelpper.NextType NextType { get; set; }

		public void runTask(bool RunNow)
		{
			try
			{
				Directory.CreateDirectory(FilesDirectory);
				// The millisecond timestamp in the name gives each run its own file.
				string FilePath = Path.Combine(FilesDirectory, $"{Name}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.csv");
				using (var Connection = DB.makePostgreSqlConnection())
				using (var Command = new NpgsqlCommand(Query, Connection))
				{
					Connection.Open();
					using (var Reader = Command.ExecuteReader())
					using (var Writer = new StreamWriter(FilePath))
					{
						var Columns = Enumerable.Range(0, Reader.FieldCount);
						Writer.WriteLine(string.Join(",", Columns.Select(i => csvField(Reader.GetName(i)))));
						while (Reader.Read()) Writer.WriteLine(string.Join(",", Columns.Select(i => csvField(Convert.ToString(Reader.GetValue(i), CultureInfo.InvariantCulture)))));
					}
				}
				IsOk = true;
				sqLogger.writeLog("The task wrote its file.", Name, FilePath);
			}
			catch (Exception e)
			{
				IsOk = false;
				sqLogger.writeLog("The task failed.", Name, e.Message, null, 0, true);
				// A manual run rethrows and never touches the schedule; a scheduled run swallows
				// the error and still advances.
				if (RunNow) throw;
			}
			if (!RunNow) next();
		}

		private static string csvField(string Value)
		{
			// Quotes only fields that hold a comma, quote or line break, and doubles inner quotes:
			// a,b becomes "a,b".
			return Value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? Value : $"\"{Value.Replace("\"", "\"\"")}\"";
		}

		public DateTime getNextRunTime()
		{
			return NextRunTime;
		}

		public void next()
		{
			var Time = NextRunTime.ToLocalTime();
			// At least one period is added, then more until the time is past now: a daily task due
			// two days less an hour ago lands an hour from now, at the same time of day.
			do Time = addPeriod(Time, NextType, 1); while (Time <= DateTime.Now);
			NextRunTime = Time;
		}

		public void nextToNow(sqHelpper.NextType Type)
		{
			// Steps back whole periods until not in the future, then forward while the next step
			// is still not after now.
			var Time = NextRunTime.ToLocalTime();
			while (Time > DateTime.Now) Time = addPeriod(Time, Type, -1);
			while (addPeriod(Time, Type, 1) <= DateTime.Now) Time = addPeriod(Time, Type, 1);
			NextRunTime = Time;
		}

		private static DateTime addPeriod(DateTime Time, sqHelpper.NextType Type, int Count)
		{
			switch (Type)
			{
				case sqHelpper.NextType.Hour: return Time.AddHours(Count);
				case sqHelpper.NextType.Day: return Time.AddDays(Count);
				case sqHelpper.NextType.Week: return Time.AddDays(7 * Count);
				default: return Time.AddMonths(Count);
			}
		}

		public void changeTaskActiveState()
		{
			IsActive = !IsActive;
		}

		public override bool Equals(object Other)
		{
			return Other is sqTask Task && Task.Id == Id;
		}

		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}
	}
}
