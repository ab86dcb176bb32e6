/*
 * Runs a scheduler window over a local MongoDB store. Moving the slider above zero starts a
 * background thread. That thread launches mongod, loads the DBList and TaskList collections into
 * two grids, then loops: it runs every active task that is due, writes each finished task back and
 * sleeps until the next task is due before reloading the list. Double-clicking a row stores that
 * item in SelectionObject. The buttons act on that item, and their edits run on pool tasks and
 * reach the controls through the Dispatcher. isSqlAOn gates every button handler and the loop
 * itself.
 */
using Microsoft.Win32;
using MongoDB.Bson;
using MongoDB.Driver;
using sqCore;
using MongoDB.Bson.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;


namespace SqlAServer
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
    {
		/// <summary>
		/// Runs SqlAStart and then the endless scheduling loop; SqlAsStop aborts it.
		/// </summary>
		private Thread SqlAThread;
		/// <summary>
		/// Becomes true only after startup has finished loading data; SqlARun checks it once per
		/// round.
		/// </summary>
		private bool isSqlAOn;
		/// <summary>
		/// Parameters of the local store that holds the TaskList, DBList and Logs collections; the
		/// logger writes through it too.
		/// </summary>
		private sqDB SqlADB;
		/// <summary>
		/// Connection opened by RefreshDataFromSlqADB and disconnected there or in SqlAsStop.
		/// </summary>
		private MongoDatabase SqlADBConnection;
		/// <summary>
		/// The mongod process started by MongoDBServerlisten; SqlAsStop kills it if it is still
		/// running.
		/// </summary>
		private Process SqlADBProcess;
		/// <summary>
		/// Replaced as a whole by each loadTaskList call; the loop picks due tasks from it and
		/// RunTaskNow looks the selected task up in it.
		/// </summary>
		private List<sqTask> TaskList;
		/// <summary>
		/// Starts as a plain object, so every type check in the button handlers fails until a row
		/// is double-clicked; after that it holds an sqTask or an sqDB.
		/// </summary>
		private object SelectionObject;
		public int SelectedIndex;
		/// <summary>
		/// The highlighted row; ChangeSelectionRow restores its color before it highlights another
		/// row.
		/// </summary>
		private DataGridRow SelectionRow;

		public MainWindow()
		{
			InitializeComponent();
			// Must run before SqlADB is handed to the logger below, or LogDB would be set to null.
			InitializeParams();
			MinimizeToTray.Enable(this);
			this.Closed += MainWindow_Closed;
			sqLogger.DebugMode = Properties.Settings.Default.DebugMode;
			sqLogger.LogDB = SqlADB;
			// Logging happens on background threads, so message boxes are marshalled onto the UI
			// thread.
			sqLogger.ShowMessage = (Message) => this.Dispatcher.Invoke(() => MessageBox.Show(this, Message));
			sqTask.FilesDirectory = Environment.ExpandEnvironmentVariables(Properties.Settings.Default.RepositoryPath);
		}

		private void MainWindow_Closed(object sender, EventArgs e)
		{
			// Stops only when the server is on or the worker thread is still alive, so closing an
			// idle window does nothing.
			if (isSqlAOn || (SqlAThread != null && SqlAThread.IsAlive)) SqlAsStop();
		}

		private void InitializeParams()
		{
			isSqlAOn = false;
			// Arguments follow the order used at AddNewDB: name, host, service name, type, port,
			// user, password; here a Mongo server on localhost:27017.
			SqlADB = new sqDB("SqlADB", "localhost", "SqlA", "Mongo", "27017", Properties.Settings.Default.SqlADBUser, Properties.Settings.Default.SqlADBPassword);
			TaskList = new List<sqTask>();
			SelectionObject =  new object();
			SelectionRow = null;
		}

		/// <summary>
		/// Goes through the Dispatcher so any thread can toggle the indeterminate progress bar.
		/// </summary>
		private void ChangeWorkingBar(bool ToWork)
		{
			if (ToWork)
			{
				this.Dispatcher.Invoke(() =>
				{
					WorkingBar.IsIndeterminate = true;
				});
			}
			else
			{
				this.Dispatcher.Invoke(() =>
				{
					WorkingBar.IsIndeterminate = false;
				});
			}
		}

		private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// A value above zero starts the server; zero or below stops it.
			if (State.Value > 0)
			{
				ChangeWorkingBar(true);
				// Startup waits for the process and the loads and then never returns, so it runs
				// off the UI thread.
				SqlAThread = new Thread(SqlAStart);
				SqlAThread.Start();
			}
			else
			{
				SqlAsStop();
			}
		}

		private void SqlAStart()
		{
			sqLogger.writeLog("SqlAServer starting up.");
			// Each step is started and then waited on at once, so the steps run in a fixed order:
			// process, data, UI, loop.
			Task MongoListen = new Task(MongoDBServerlisten);
			MongoListen.Start();
			MongoListen.Wait();
			Task InitaliseDataForm = new Task(RefreshDataFromSlqADB);
			InitaliseDataForm.Start();
			InitaliseDataForm.Wait();
			this.Dispatcher.Invoke(() =>
			{
				StateLable.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("LightGreen"));
			});
			// Must be set before SqlARun, whose while loop would otherwise exit at once.
			isSqlAOn = true;
			ChangeWorkingBar(false);
			SqlARun() ;
		}

		/// <summary>
		/// Touches controls directly, so callers must be on the UI thread, as the slider and Closed
		/// handlers are.
		/// </summary>
		private void SqlAsStop()
		{
			sqLogger.writeLog("SqlAServer shoutdown started.");
			if (SqlADBProcess != null && !SqlADBProcess.HasExited) SqlADBProcess.Kill();
			if (SqlAThread.IsAlive) SqlAThread.Abort();
			if (SqlADBConnection != null && SqlADBConnection.Server.State == MongoServerState.Connected) SqlADBConnection.Server.Disconnect();
			StateLable.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("Red"));
			DBTable.ItemsSource = null;
			TaskListTable.Items.Clear();
			ClearDBBoxs();
			isSqlAOn = false;
			sqLogger.writeLog("SqlAServer is off.");
		}

		private void MongoDBServerlisten()
		{
			string SqlADBPath = Environment.ExpandEnvironmentVariables(Properties.Settings.Default.SqlADBPath);
			// Builds a command of the form "<path>\Mongo\bin\mongod.exe" --dbpath "<path>\DB",
			// quoting both paths so spaces survive.
			var SqlAMongoRunner = new ProcessStartInfo($"\"{SqlADBPath}\\Mongo\\bin\\mongod.exe\"", $"--dbpath \"{ SqlADBPath }\\DB\"");
			SqlAMongoRunner.WindowStyle = ProcessWindowStyle.Hidden;
			// Returns once the process is started, not once the server accepts connections.
			SqlADBProcess = Process.Start(SqlAMongoRunner);
		}

		private void RefreshDataFromSlqADB()
		{
			// Loads both lists in parallel, waits for both, then closes this connection.
			SqlADBConnection = SqlADB.makeMongoConnection();
			Task DBListTask = new Task(loadDBList);
			DBListTask.Start();
			Task TaskListTask = new Task(loadTaskList);
			TaskListTask.Start();
			DBListTask.Wait();
			TaskListTask.Wait();
			SqlADBConnection.Server.Disconnect();
		}

		private void loadTaskList()
		{
			// Query failures, including a result that does not cast to sqQueryTreeResult, land in
			// the outer catch and are logged together with the job as JSON.
			var TaskListJob = new sqMongoQueryJob<sqTask>(SqlADB, "TaskList");
			try
			{
				TaskListJob.executeJob(sortingParams: new string[] { "IsActive", "NextRunTime", "Name" }, sort: sqHelpper.SortType.Dicending);
				TaskList = ((sqQueryTreeResult<sqTask>)TaskListJob.getResult()).Params;
				try
				{
					// Dispatcher.Invoke can fail once the window is gone; the inner catch logs
					// that case without losing the TaskList just loaded.
					this.Dispatcher.Invoke(() =>
					{
						TaskListTable.Items.Clear();
						foreach (var Task in TaskList)
						{
							TaskListTable.Items.Add(Task);
						}
					});
				}
				catch 
				{
					sqLogger.writeLog("The Gui terminated, Cannot display TaskList", null, null, null, 0, true, false);
				}
			}
			catch (Exception e)
			{
				sqLogger.writeLog("The system failed to exeute the job.", null, null, new List<string> { e.ToString(), TaskListJob.ToJson() }, 0, true, false);
			}
		}

		private void loadDBList()
		{
			var DBListJob = new sqMongoQueryJob<sqDB>(SqlADB, "DBList");
			try
			{
				DBListJob.executeJob();
				var DBList = ((sqQueryTreeResult<sqDB>)DBListJob.getResult()).Params;
				try
				{
					this.Dispatcher.Invoke(() =>
					{
						// Binds through the default collection view instead of adding rows one by
						// one as loadTaskList does.
						DBTable.ItemsSource = CollectionViewSource.GetDefaultView(DBList);
					});
				}
				catch
				{
					sqLogger.writeLog("The Gui terminated, Cannot display DBList", null, null, null, 0, true, false);
				}
			}
			catch (Exception e)
			{
				sqLogger.writeLog("The system failed to exeute the job.", null, null, new List<string> { e.ToString(), DBListJob.ToJson() }, 0, true, false);
			}
		}

		private void SqlARun()
		{
			sqLogger.writeLog("SqlAServer is Running.");
			while (isSqlAOn)
			{
				DateTime Now = DateTime.Now;
				sqLogger.writeLog("SqlAServer Starting Tasks round.", null, Now.ToString());
				// Picks active tasks whose NextRunTime is at or before this round's start,
				// compared in UTC, and runs each on the thread pool. The continuation saves the
				// task with ChangeTask(x, x) only if runTask did not fault; otherwise the
				// continuation is cancelled.
				var FinishArray = TaskList.Where(x => ((x.NextRunTime.ToUniversalTime() <= Now.ToUniversalTime()) && x.IsActive)).Select((x) => { return Task.Factory.StartNew(() => x.runTask(false)).ContinueWith(t => ChangeTask(x, x), TaskContinuationOptions.NotOnFaulted); }).ToArray();
				try
				{
					// A cancelled continuation makes WaitAll throw an AggregateException after
					// every task has finished, so one failure is logged without stopping the other
					// tasks.
					Task.WaitAll(FinishArray);
				}
				catch (AggregateException e)
				{
					sqLogger.writeLog("A task failed in the round.", null, null, new List<string> { e.ToString() }, 0, true, false);
				}
				sqLogger.writeLog("All tasks finish.");
				// Blocks this thread for the whole wait, so a stop in the meantime relies on
				// SqlAsStop aborting it.
				System.Threading.Thread.Sleep(GetNextTaskTime());
				sqLogger.writeLog("SqlAServer try to refresh the TaskList.");
				// Reloads so the next round sees edits and the NextRunTime values written back by
				// ChangeTask.
				Task TaskListTask = new Task(loadTaskList);
				TaskListTask.Start();
				TaskListTask.Wait();
			}
			return;
		}

		private int GetNextTaskTime()
		{
			try
			{
				// Takes the single IsOk task with the earliest NextRunTime, but uses that task's
				// getNextRunTime() rather than the stored field.
				var FirstTaskJob = new sqMongoQueryJob<sqTask>(SqlADB, "TaskList", new QueryDocument { { "IsOk", true } });
				FirstTaskJob.executeJob(queryLimit: 1, sortingParams: new string[] { "NextRunTime" }, sort: sqHelpper.SortType.Ascending);
				// Throws on an empty result, which falls into the catch below.
				DateTime t = FirstTaskJob.QueryResult.Params[0].getNextRunTime();
				int diffInMIllisecond = (int)((t.ToUniversalTime()).Subtract(DateTime.Now.ToUniversalTime())).TotalMilliseconds;
				sqLogger.writeLog(string.Concat(DateTime.Now.ToUniversalTime().ToString(), "||", t.ToUniversalTime().ToString(), "||", (DateTime.Now.ToUniversalTime() - t.ToUniversalTime()).TotalMilliseconds.ToString()));
				// Clamps the wait to 120000..7200000 ms. A task due in 30 s gives 30000, raised to
				// 120000; an overdue task gives a negative value, also 120000; one due in 5 h
				// gives 18000000, cut to 7200000.
				if (diffInMIllisecond > 7200000) diffInMIllisecond = 7200000;
				if (diffInMIllisecond < 120000) diffInMIllisecond = 120000;
				sqLogger.writeLog("Next round in:" + diffInMIllisecond.ToString(), null, diffInMIllisecond.ToString(), null, 0, false, true);
				return diffInMIllisecond;
			}
			catch (Exception e)
			{
				sqLogger.writeLog("Failed calculating time remaining to the next round. Decided to wait 2 hours.", null, e.ToString(), null, 0, true, false);
				// Any failure, including an empty result, falls back to a fixed 720000 ms wait.
				return 720000;
			}
		}

		private void TaskListTable_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				if (TaskListTable.CurrentItem == null) return;
				// Finds the row container of the current item so it can be highlighted.
				var row = TaskListTable.ItemContainerGenerator.ContainerFromItem(TaskListTable.CurrentItem) as DataGridRow;
				ChangeSelectionRow(row);
				SelectionObject = (sqTask)((DataGrid)sender).CurrentItem;
				// The DB edit boxes apply only to DBs, so selecting a task clears them.
				ClearDBBoxs();
			}
			finally
			{ }
		}

		private void ClearDBBoxs()
		{
			NameBox.Text = "";
			HostBox.Text = "";
			PortBox.Text = "";
			ServiceNameBox.Text = "";
			PassBox.Text = "";
			UserNameBox.Text = "";
			TypeCBox.Text = "";
		}

		private void DBTable_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				if (DBTable.CurrentItem == null) return;
				var row = DBTable.ItemContainerGenerator.ContainerFromItem(DBTable.CurrentItem) as DataGridRow;
				ChangeSelectionRow(row);
				SelectionObject = (sqDB)((DataGrid)sender).CurrentItem;
				// Fills the edit boxes from the selected DB so it can be edited and saved with
				// ChangeDBClicked.
				setDBBoxs((sqDB)SelectionObject);
			}
			finally
			{ }
		}

		private void setDBBoxs(sqDB DB)
		{
			NameBox.Text = DB.Name;
			HostBox.Text = DB.Host;
			PortBox.Text = DB.Port;
			ServiceNameBox.Text = DB.ServiceName;
			PassBox.Text = DB.Password;
			UserNameBox.Text = DB.UserName;
			// DBType is shown as text; the save handlers pass TypeCBox.Text back to the sqDB
			// constructor.
			TypeCBox.Text = DB.DBType.ToString();
		}

		private void ChangeSelectionRow(DataGridRow row = null)
		{
			// With no row given, the previously selected row is highlighted again.
			if (row == null) row = SelectionRow;
			// Restores the previous row to the grid's normal background before highlighting the
			// new one.
			if (SelectionRow != null)SelectionRow.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFAAA6A6"));
			row.Background = Brushes.LightGoldenrodYellow;
			SelectionRow = row;
		}

		private void ChangeDBClicked(object sender, RoutedEventArgs e)
		{
			if (SelectionObject.GetType() == typeof(sqDB) && isSqlAOn)
			{
				sqDB dbtemp = new sqDB(NameBox.Text, HostBox.Text, ServiceNameBox.Text, TypeCBox.Text, PortBox.Text, UserNameBox.Text, PassBox.Text);
				// ChangeDB matches the document on NewDB.Id, so without this copy the change would
				// not target the selected DB.
				dbtemp.Id = ((sqDB)SelectionObject).Id;
				// Runs off the UI thread because ChangeDB first tests a live connection to the
				// edited DB.
				Task ChanginDBTataks = new Task(() =>
				{
					ChangeDB((sqDB)SelectionObject, dbtemp);
				});
				ChanginDBTataks.Start();
			}
		}

		private void ChangeDB(sqDB OldDB,sqDB NewDB)
		{
			ChangeWorkingBar(true);
			// The edited parameters are validated with a live connection first; if that fails, the
			// stored record is left as it was and the progress bar is reset before returning.
			if (!NewDB.checkConnection())
			{
				sqLogger.writeLog("The system failed to connect to the DB, Check the DB params and try again.", null, null, new List<string> { NewDB.getDBParams().ToJson() }, 0, true, false, true);
				ChangeWorkingBar(false);
				return;
			}
			try
			{
				sqLogger.writeLog("debug1");
				// Replaces the DBList document whose _id matches the edited DB.
				var UpdateDBjob = new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.Change, "DBList", new QueryDocument { { "_id", NewDB.Id } }, NewDB);
				sqLogger.writeLog("debug2");
				UpdateDBjob.executeJob<sqDB>();
				sqLogger.writeLog("The DB has been update.", null, null, new List<string> { NewDB.Name });
			}
			catch (Exception e)
			{
				sqLogger.writeLog("The system failed to connect to SqlA DataBase. Try again.", null, null, new List<string> { e.ToString(), NewDB.ToJson() }, 0, true, false, true);
			}
			// Reloads the grid whether or not the update succeeded.
			Task Reload = new Task(loadDBList);
			Reload.Start();
			Reload.Wait();
			ChangeWorkingBar(false);
		}

		private void RemoveDBClicked(object sender, RoutedEventArgs e)
		{
			if (SelectionObject.GetType() == typeof(sqDB) && isSqlAOn)
			{
				// The bar is switched on here on the UI thread; RemoveDB switches it off when
				// done.
				ChangeWorkingBar(true);
				Task RemoveThread = new Task(() =>
				{
					RemoveDB((sqDB)SelectionObject);
				});
				RemoveThread.Start();
			}
		}

		private void RemoveDB(sqDB DB)
		{
			try
			{
				// Deletes by _id, then reloads the grid whether or not the delete succeeded.
				var RemoveDBjob = new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.Remove, "DBList", new QueryDocument { { "_id", DB.Id } });
				RemoveDBjob.executeJob<sqDB>();
				sqLogger.writeLog("The DB has been removed.", null, null, new List<string> { DB.Name }, 0, false, false);
			}
			catch (Exception e)
			{
				sqLogger.writeLog("Failed to remove the DB.", null, null, new List<string> { e.ToString(), DB.Name }, 0, true, false, true);
			}
			Task Reload = new Task(loadDBList);
			Reload.Start();
			Reload.Wait();
			ChangeWorkingBar(false);
		}

		private void AddNewDBClicked(object sender, RoutedEventArgs e)
		{
			// Needs no selection; a new DB is built from whatever is in the edit boxes.
			if (isSqlAOn)
			{
				ChangeWorkingBar(true);
				sqDB dbtemp = new sqDB(NameBox.Text, HostBox.Text, ServiceNameBox.Text, TypeCBox.Text, PortBox.Text, UserNameBox.Text, PassBox.Text);
				Task AddDB = new Task(() =>
				{
					AddNewDB(dbtemp);
				});
				AddDB.Start();
			}
		}

		private void AddNewDB(sqDB DB)
		{
			if (!DB.checkConnection())
			{
				sqLogger.writeLog("The system failed to connect to the DB, Check the DB params and try again.", null, null, new List<string> { DB.getDBParams().ToJson() }, 0, true, false, true);
				ChangeWorkingBar(false);
				return;
			}
			try
			{
				// Inserts only after checkConnection has passed above.
				var InsertDBjob = new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.Insert, "DBList", Object: DB);
				InsertDBjob.executeJob<sqDB>();
				sqLogger.writeLog("The DB has been added.", null, null, new List<string> { DB.Name }, 0, false, false);
			}
			catch (Exception e)
			{
				sqLogger.writeLog("The system failed to connect to SqlA DataBase. Try again.", null, null, new List<string> { e.ToString() }, 0, true, false, true);
			}
			Task Reload = new Task(loadDBList);
			Reload.Start();
			Reload.Wait();
			ChangeWorkingBar(false);
		}

		/// <summary>
		/// Replaces the TaskList document whose _id is OldTask.Id with NewTask; most callers pass
		/// the same task twice, and the scheduling loop calls this from pool threads.
		/// </summary>
		private void ChangeTask(sqTask OldTask,sqTask NewTask, string paramChanged = null)
		{
			ChangeWorkingBar(true);
			try
			{
				var UpdateTaskjob = new sqMongoNonQueryJob(SqlADB, sqHelpper.MongoCommand.Change, "TaskList", new QueryDocument { { "_id", OldTask.Id } }, NewTask);
				UpdateTaskjob.executeJob<sqTask>();
				sqLogger.writeLog("The Task has been update.", null, null, new List<string> { NewTask.Name, paramChanged.ToJson() }, 0, false, false);
			}
			catch (Exception e)
			{
				sqLogger.writeLog("The system faild connect to SqlA DataBase. Try again.", null, null, new List<string> { e.ToString(), NewTask.ToJson() }, 0, true, false);
			}
			// The reload is started but not awaited, so the bar turns off before the grid
			// refreshes.
			Task RefreshTask = new Task(loadTaskList);
			RefreshTask.Start();
			ChangeWorkingBar(false);
		}

		private void TaskActiveChangeClicked(object sender, RoutedEventArgs e)
		{
			if (SelectionObject.GetType() == typeof(sqTask) && isSqlAOn)
			{
				ChangeTaskActiveState((sqTask)SelectionObject);
			}
		}

		private void ChangeTaskActiveState(sqTask Task)
		{
			// Changes the in-memory task first; ChangeTask then persists the whole object.
			Task.changeTaskActiveState();
			ChangeTask(Task, Task, "isActive");
		}

		private void RunNowClicked(object sender, RoutedEventArgs e)
		{
			if (SelectionObject.GetType() == typeof(sqTask) && isSqlAOn)
			{
				Task.Factory.StartNew(() => RunTaskNow((sqTask)SelectionObject));
			}
		}

		private void RunTaskNow(sqTask Task)
		{
			ChangeWorkingBar(true);
			try
			{
				// Runs the TaskList entry equal to the selection, passing true where the loop
				// passes false. If the selection is no longer in TaskList, IndexOf gives -1 and
				// the indexer throws, which the catch logs. The task is not written back here.
				TaskList[TaskList.IndexOf(Task)].runTask(true);
				sqLogger.writeLog("The task Run successfully.", null, null, null, 0, false, true, true);
			}
			catch(Exception e)
			{
				sqLogger.writeLog("Faild to run the Task.", null, null, new List<string> { e.ToString(), Task.ToJson() }, 0, true, false, true);
			}
			ChangeWorkingBar(false);
		}

		private void NextClicked(object sender, RoutedEventArgs e)
		{
			if (SelectionObject.GetType() == typeof(sqTask) && isSqlAOn)
			{
				TaskNext((sqTask)SelectionObject);
			}
		}

		private void TaskNext(sqTask Task)
		{
			ChangeWorkingBar(true);
			// Advances the task in memory, then saves the whole task with the change labelled
			// NextRunTime.
			Task.next();
			ChangeTask(Task, Task, "NextRunTime");
			sqLogger.writeLog("The 'Task.Next'.", Task.Name);
			ChangeWorkingBar(false);
		}

		private void NextToNowClicked(object sender, RoutedEventArgs e)
		{
			if (SelectionObject.GetType() == typeof(sqTask) && isSqlAOn)
			{
				TaskNextToNow((sqTask)SelectionObject);
			}
		}

		public void TaskNextToNow(sqTask Task)
		{
			ChangeWorkingBar(true);
			// Moves the run time using NextType.Day, then saves the task.
			Task.nextToNow(sqHelpper.NextType.Day);
			ChangeTask(Task, Task, "nextRunTime");
			sqLogger.writeLog("The task time set to NowTime'.", Task.Name);
			ChangeWorkingBar(false);
		}
		
		private void TaskEditJsonClicked(object sender, RoutedEventArgs e)
		{
			if (SelectionObject.GetType() == typeof(sqTask) && isSqlAOn)
			{
				// Shows the task as formatted JSON; window.text keeps the original text for the
				// Reload button.
				string text = sqHelpper.GetTaskJsonPreaty((sqTask)SelectionObject);
				Dialog window = new Dialog();

				window.DTextBox.Document.Blocks.Clear();
				window.DTextBox.AppendText(text);
				window.text = text;
				// Both dialog buttons are handled in this window, which finds the dialog from the
				// button that sent the event.
				window.ReloadPB.Click += DialogWindowReloadPBClicked;
				window.SavePB.Click += DialogWindowSavePBClicked;
				window.Show();
			}
		}

		private void DialogWindowSavePBClicked(object sender, RoutedEventArgs e)
		{
			Dialog window = (Dialog)Window.GetWindow((Button)sender);
			// Reads the whole text of the dialog's document.
			string text = new TextRange(window.DTextBox.Document.ContentStart, window.DTextBox.Document.ContentEnd).Text;
			sqTask NewTask;
			try
			{
				// Invalid text is logged and the dialog stays open so it can be corrected.
				NewTask = BsonSerializer.Deserialize<sqTask>(text);
			}
			catch (Exception ex)
			{
				sqLogger.writeLog("The task text is not valid, Check it and try again.", null, null, new List<string> { ex.ToString(), text }, 0, true, false, true);
				return;
			}
			// The document to replace is chosen by the _id inside the edited text, so changing
			// that _id targets a different document.
			ChangeTask(NewTask, NewTask);
			window.Close();
		}

		private void DialogWindowReloadPBClicked(object sender, RoutedEventArgs e)
		{
			Dialog win = (Dialog)Window.GetWindow((Button)sender);
			win.Dispatcher.Invoke(() =>
			{
				win.DTextBox.Document.Blocks.Clear();
				// Restores the text captured when the dialog opened, discarding edits.
				win.DTextBox.AppendText(win.text);
			});
		}

		private void TaskGetLogsClicked(object sender, RoutedEventArgs e)
		{
			if (SelectionObject.GetType() == typeof(sqTask) && isSqlAOn)
			{
				ChangeWorkingBar(true);
				// Runs the query on the UI thread, so the window waits for it.
				var logs = TaskGetLogs((sqTask)SelectionObject);
				if (logs.Count() < 1)
				{
					sqLogger.writeLog("The task has'nt logs yet.", null, (((sqTask)SelectionObject).Name), null, 0, true, false, true);
					ChangeWorkingBar(false);
					return;
				}
				TableDialog LogsWin = new TableDialog();
				LogsWin.Table.AutoGenerateColumns = false;
				InitializeLogsTableDialog(LogsWin);
				var view = CollectionViewSource.GetDefaultView(logs);
				LogsWin.Table.ItemsSource = view;
				ChangeWorkingBar(false);
				LogsWin.Show();
			}
		}

		private List<sqLog> TaskGetLogs(sqTask Task)
		{
			// Filters Logs by the Name of the task held in SelectionObject.
			var GetLogsjob = new sqMongoQueryJob<sqLog>(SqlADB, "Logs", new QueryDocument { { "TaskName", ((sqTask)SelectionObject).Name } });
			// At most 100 entries, sorted by Time.
			GetLogsjob.executeJob(queryLimit: 100, sortingParams: new string[] { "Time" });
			return ((sqQueryTreeResult<sqLog>)GetLogsjob.getResult()).Params;
		}
		
		private void InitializeLogsTableDialog(TableDialog win)
		{
			DataGridTextColumn LogMSG = new DataGridTextColumn();
			DataGridTextColumn LogTime = new DataGridTextColumn();
			DataGridTextColumn LogParams = new DataGridTextColumn();
			// Columns are added in display order Time, Message, Params; equal star widths give
			// each a third of the table.
			win.Table.Columns.Add(LogTime);
			win.Table.Columns.Add(LogMSG);
			win.Table.Columns.Add(LogParams);
			LogTime.Header = "Time";
			LogMSG.Header = "Message";
			LogParams.Header = "Params";
			LogTime.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
			LogMSG.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
			LogParams.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
			LogTime.Binding = new Binding("Time");
			LogMSG.Binding = new Binding("LogMessage");
			LogParams.Binding = new Binding("Params");
		}

		private void TaskListTable_LoadingRow(object sender, DataGridRowEventArgs e)
		{
			// Rows are created again after each reload, so the selection is re-highlighted as rows
			// load.
			FindSelectionObject();
		}

		private void DBTable_LoadingRow(object sender, DataGridRowEventArgs e)
		{
			FindSelectionObject();
		}

		/// <summary>
		/// Finds SelectionObject in the grid matching its type by equality and highlights that row.
		/// If a reload has replaced the objects, IndexOf gives -1, ContainerFromIndex returns null,
		/// and setting the background throws; the empty catch swallows that.
		/// </summary>
		private void FindSelectionObject()
		{
			try
			{
				this.Dispatcher.Invoke(() =>
				{
					// Stands in for the row when SelectionObject is still the initial plain
					// object; the highlight then goes to a row that is in no grid.
					DataGridRow row = new DataGridRow();
					if (SelectionObject.GetType() == typeof(sqTask))
					{
						SelectedIndex = TaskListTable.Items.IndexOf(SelectionObject);
						row = TaskListTable.ItemContainerGenerator.ContainerFromIndex(SelectedIndex) as DataGridRow;
					}
					else if (SelectionObject.GetType() == typeof(sqDB))
					{
						SelectedIndex = DBTable.Items.IndexOf(SelectionObject);
						row = DBTable.ItemContainerGenerator.ContainerFromIndex(SelectedIndex) as DataGridRow;
					}
					row.Background = Brushes.LightGoldenrodYellow;
					SelectionRow = row;
				});
			}
			catch { }
		}
	}
}
