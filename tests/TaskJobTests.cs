/*
 * Tests sqTask against the same local MongoDB and PostgreSQL: a scheduled round that exports due
 * active tasks to CSV and saves them back, the failure path of runTask, the schedule arithmetic of
 * next and nextToNow, and saving the active flag.
 */
using MongoDB.Driver;
using sqCore;
using System;
using System.IO;
using System.Linq;
using Xunit;
using static SqlAServer.Tests.DBJobTests;

namespace SqlAServer.Tests
{
	public class TaskJobTests
	{
		private static sqTask NewTask(string Name, string Query, DateTime NextRunTime) =>
			new sqTask { Name = Name, DB = PostgreSqlDB(), Query = Query, IsActive = true, IsOk = true, NextRunTime = NextRunTime, NextType = sqHelpper.NextType.Day };

		[Fact]
		public void TheRoundRunsTheDueActiveTaskIntoACsvFileAndSchedulesItAgainButRunNowDoesNot()
		{
			var SqlADB = NewSqlADB();
			sqLogger.LogDB = SqlADB;
			sqTask.FilesDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			// Due is two days less an hour ago, so the daily next lands an hour from now, at Due
			// plus two days.
			var Due = DateTime.Now.AddDays(-2).AddHours(1);
			insert(SqlADB, "TaskList", NewTask("Report", "select 1 as id, 'a,b' as name union all select 2, 'c'", Due));
			var Off = NewTask("Off", "select 1", Due);
			Off.IsActive = false;
			insert(SqlADB, "TaskList", Off);
			var TaskList = load<sqTask>(SqlADB, "TaskList");
			// Off is due as well but inactive, so only Report runs.
			foreach (var Task in TaskList.Where(x => x.NextRunTime.ToUniversalTime() <= DateTime.UtcNow && x.IsActive))
			{
				Task.runTask(false);
				new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.Change, "TaskList", new QueryDocument { { "_id", Task.Id } }, Task).executeJob<sqTask>();
			}
			var File = Assert.Single(Directory.GetFiles(sqTask.FilesDirectory));
			// The comma inside a,b forces quoting; the header comes from the column aliases.
			Assert.Equal(new[] { "id,name", "1,\"a,b\"", "2,c" }, System.IO.File.ReadAllLines(File));
			var Reloaded = load<sqTask>(SqlADB, "TaskList");
			// BSON keeps times to the millisecond, hence the 1 ms tolerance.
			Assert.Equal(Due.AddDays(2), Reloaded[0].NextRunTime, TimeSpan.FromMilliseconds(1));
			Assert.Equal(TaskList[1].NextRunTime, Reloaded[1].NextRunTime);
			var Log = Assert.Single(load<sqLog>(SqlADB, "Logs", new QueryDocument { { "TaskName", "Report" } }));
			Assert.Equal(File, Log.Params);
			var Scheduled = Reloaded[0].NextRunTime;
			Reloaded[0].IsOk = false;
			// RunNow writes a new file and sets IsOk but leaves NextRunTime where it was.
			Reloaded[0].runTask(true);
			Assert.Equal((true, Scheduled), (Reloaded[0].IsOk, Reloaded[0].NextRunTime));
		}

		[Fact]
		public void AFailedRunIsLoggedAndThrowsOnlyForRunNow()
		{
			sqLogger.LogDB = NewSqlADB();
			sqTask.FilesDirectory = Path.GetTempPath();
			var Due = DateTime.Now.AddHours(-1);
			var Task = NewTask("Broken", "select * from no_such_table", Due);
			Assert.ThrowsAny<Exception>(() => Task.runTask(true));
			Assert.Equal((false, Due), (Task.IsOk, Task.NextRunTime));
			Task.IsOk = true;
			// The scheduled run swallows the same error and still advances one day, since Due plus
			// one day is already in the future.
			Task.runTask(false);
			Assert.Equal((false, Due.AddDays(1)), (Task.IsOk, Task.NextRunTime));
			var Logs = load<sqLog>(sqLogger.LogDB, "Logs", new QueryDocument { { "TaskName", "Broken" } });
			Assert.Equal(2, Logs.Count(x => x.IsError));
		}

		[Fact]
		public void NextAndNextToNowKeepTheTimeOfDay()
		{
			var Now = DateTime.Now;
			var Past = NewTask("Past", null, Now.AddDays(-3).AddHours(1));
			var Future = NewTask("Future", null, Now.AddDays(2).AddHours(1));
			Past.next();
			Future.next();
			// Past needs three daily steps to pass now and lands at now plus an hour; Future gets
			// its single step, to three days and an hour ahead.
			Assert.Equal((Now.AddHours(1), Now.AddDays(3).AddHours(1)), (Past.NextRunTime, Future.NextRunTime));
			Past.NextRunTime = Now.AddDays(-3).AddHours(1);
			Past.nextToNow(sqHelpper.NextType.Day);
			Future.nextToNow(sqHelpper.NextType.Day);
			// Both end at now minus 23 hours: the last daily slot not after now, keeping the time
			// of day.
			Assert.Equal((Now.AddDays(-1).AddHours(1), Now.AddDays(-1).AddHours(1)), (Past.NextRunTime, Future.NextRunTime));
		}

		[Fact]
		public void ActiveFlipsAndIsSaved()
		{
			var SqlADB = NewSqlADB();
			insert(SqlADB, "TaskList", NewTask("Report", "select 1", DateTime.Now));
			var Task = Assert.Single(load<sqTask>(SqlADB, "TaskList"));
			Task.changeTaskActiveState();
			new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.Change, "TaskList", new QueryDocument { { "_id", Task.Id } }, Task).executeJob<sqTask>();
			Assert.False(Assert.Single(load<sqTask>(SqlADB, "TaskList")).IsActive);
		}
	}
}
