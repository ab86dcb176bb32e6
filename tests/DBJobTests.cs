/*
 * Integration tests of sqDB, the Mongo jobs, the logger and task JSON editing, run against MongoDB
 * on localhost:27017 and PostgreSQL on localhost:5432. Each test works in its own freshly named
 * Mongo database. Parallel runs are turned off, and this matters because sqLogger keeps its
 * settings in static fields that the tests share.
 */
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using sqCore;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SqlAServer.Tests
{
	public class DBJobTests
	{
		// Each test keeps its own SqlA database on the mongod that .ci/run starts; PostgreSQL answers with the password .ci/run sets.
		internal static sqDB NewSqlADB() => new sqDB("SqlADB", "localhost", "SqlA" + Guid.NewGuid().ToString("N"), "Mongo", "27017", "", "");

		/// <summary>
		/// The lower-case type text "postgresql" relies on the case-insensitive parse in sqDB.
		/// </summary>
		internal static sqDB PostgreSqlDB(string Name = "Reports", string Password = "postgres") => new sqDB(Name, "localhost", "postgres", "postgresql", "5432", "postgres", Password);

		/// <summary>
		/// Runs one query job and unwraps its result; a Limit of 0 returns all documents.
		/// </summary>
		internal static List<T> load<T>(sqDB SqlADB, string CollectionName, QueryDocument Query = null, int Limit = 0, string[] Sorting = null, sqHelpper.SortType Sort = sqHelpper.SortType.Ascending)
		{
			var Job = new sqMongoQueryJob<T>(SqlADB, CollectionName, Query);
			Job.executeJob(queryLimit: Limit, sortingParams: Sorting, sort: Sort);
			return ((sqQueryTreeResult<T>)Job.getResult()).Params;
		}

		internal static void insert<T>(sqDB SqlADB, string CollectionName, T Object)
		{
			new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.Insert, CollectionName, Object: Object).executeJob<T>();
		}

		[Fact]
		public void AddDBKeepsOnlyADBThatAnswers()
		{
			var SqlADB = NewSqlADB();
			foreach (var DB in new[] { PostgreSqlDB(), PostgreSqlDB("Wrong", "wrong") })
			{
				// Only the entry whose password works passes checkConnection, so exactly one entry
				// is stored.
				if (DB.checkConnection()) insert(SqlADB, "DBList", DB);
			}
			var Added = Assert.Single(load<sqDB>(SqlADB, "DBList"));
			Assert.Equal(("Reports", sqHelpper.DBType.PostgreSql), (Added.Name, Added.DBType));
			Assert.True(SqlADB.checkConnection());
			// A Mongo entry on port 1 is expected to fail the ping, so checkConnection gives
			// false.
			Assert.False(new sqDB("Down", "localhost", "SqlA", "Mongo", "1", "", "").checkConnection());
		}

		[Fact]
		public void ChangeAndRemoveDBFindTheDBById()
		{
			var SqlADB = NewSqlADB();
			insert(SqlADB, "DBList", PostgreSqlDB("A"));
			insert(SqlADB, "DBList", PostgreSqlDB("B"));
			var DBList = load<sqDB>(SqlADB, "DBList");
			var Changed = PostgreSqlDB("A2");
			// The replacement takes the stored Id so that the _id filter finds entry A.
			Changed.Id = DBList[0].Id;
			new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.Change, "DBList", new QueryDocument { { "_id", Changed.Id } }, Changed).executeJob<sqDB>();
			new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.Remove, "DBList", new QueryDocument { { "_id", DBList[1].Id } }).executeJob<sqDB>();
			var Reloaded = load<sqDB>(SqlADB, "DBList");
			Assert.Equal("A2", Assert.Single(Reloaded).Name);
			// IndexOf uses sqDB.Equals, which compares Id only, so the renamed A2 still equals the
			// loaded A.
			Assert.Equal(0, Reloaded.IndexOf(DBList[0]));
		}

		[Fact]
		public void TaskListIsSortedAndTheNextRoundWaitsForTheEarliestOkTask()
		{
			var SqlADB = NewSqlADB();
			var Now = DateTime.Now;
			insert(SqlADB, "TaskList", new sqTask { Name = "Late", IsActive = true, IsOk = true, NextRunTime = Now.AddHours(3) });
			insert(SqlADB, "TaskList", new sqTask { Name = "Soon", IsActive = true, IsOk = true, NextRunTime = Now.AddHours(1) });
			insert(SqlADB, "TaskList", new sqTask { Name = "Failed", IsActive = true, IsOk = false, NextRunTime = Now });
			insert(SqlADB, "TaskList", new sqTask { Name = "Off", IsActive = false, IsOk = true, NextRunTime = Now.AddHours(2) });
			// A descending sort on IsActive, NextRunTime and Name puts active tasks first, latest
			// first: Late (+3h), Soon (+1h), Failed (now), then the inactive Off.
			var TaskList = load<sqTask>(SqlADB, "TaskList", Sorting: new[] { "IsActive", "NextRunTime", "Name" }, Sort: sqHelpper.SortType.Dicending);
			Assert.Equal(new[] { "Late", "Soon", "Failed", "Off" }, TaskList.Select(x => x.Name));
			// The IsOk filter drops Failed, and an ascending sort with limit 1 picks Soon (+1h)
			// over Off (+2h) and Late (+3h).
			var FirstTask = load<sqTask>(SqlADB, "TaskList", new QueryDocument { { "IsOk", true } }, 1, new[] { "NextRunTime" });
			Assert.Equal("Soon", Assert.Single(FirstTask).Name);
		}

		[Fact]
		public void TaskLogsAreKeptByTaskNameAndDebugLogsOnlyInDebugMode()
		{
			sqLogger.LogDB = NewSqlADB();
			string Shown = null;
			sqLogger.ShowMessage = Message => Shown = Message;
			sqLogger.DebugMode = false;
			sqLogger.writeLog("First", "Report");
			// Hidden is a debug entry written while DebugMode is off, so it is neither stored nor
			// shown, even though ShowToUser is set.
			sqLogger.writeLog("Hidden", "Report", null, null, 0, false, true, true);
			sqLogger.writeLog("Other task", "Other");
			// With no task name the entry is only printed and shown, so Shown ends as "No task".
			sqLogger.writeLog("No task", null, null, null, 0, true, false, true);
			sqLogger.DebugMode = true;
			// With DebugMode on, the debug entry is stored with its parameters joined as "p1 |
			// p2".
			sqLogger.writeLog("Debug", "Report", "p1", new List<string> { "p2" }, 0, false, true);
			sqLogger.DebugMode = false;
			// The TaskName filter leaves out Other, and the sort on Time puts First before Debug.
			var Logs = load<sqLog>(sqLogger.LogDB, "Logs", new QueryDocument { { "TaskName", "Report" } }, 100, new[] { "Time" });
			Assert.Equal(new[] { "First", "Debug" }, Logs.Select(x => x.LogMessage));
			Assert.Equal("p1 | p2", Logs[1].Params);
			Assert.Equal("No task", Shown);
		}

		[Fact]
		public void EditedTaskJsonReplacesTheTask()
		{
			var SqlADB = NewSqlADB();
			insert(SqlADB, "TaskList", new sqTask { Name = "Report", DB = PostgreSqlDB(), Query = "select 1", NextRunTime = DateTime.Now, NextType = sqHelpper.NextType.Week });
			var Task = Assert.Single(load<sqTask>(SqlADB, "TaskList"));
			string Json = sqHelpper.GetTaskJsonPreaty(Task);
			Assert.Contains("\n", Json);
			// The edited JSON keeps the same Id, so Change replaces the stored task instead of
			// adding one.
			var NewTask = BsonSerializer.Deserialize<sqTask>(Json.Replace("select 1", "select 2"));
			new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.Change, "TaskList", new QueryDocument { { "_id", NewTask.Id } }, NewTask).executeJob<sqTask>();
			var Reloaded = Assert.Single(load<sqTask>(SqlADB, "TaskList"));
			// Task was loaded from the database too, so both NextRunTime values have gone through
			// the same local-time conversion and compare equal.
			Assert.Equal(("select 2", Task.NextRunTime, Task.NextType, "postgres"), (Reloaded.Query, Reloaded.NextRunTime, Reloaded.NextType, Reloaded.DB.Password));
			// Equality is by Id, so the reloaded task equals the original.
			Assert.Equal(Task, Reloaded);
		}
	}
}
