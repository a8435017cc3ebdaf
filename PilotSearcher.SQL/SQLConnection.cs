/*
 * Keeps a process-wide registry of named SQLite connections and runs every SQL command for the
 * Nodes and Queue tables through it. AddConnection closes and drops any entry under the given
 * name, opens a connection to the file path, and runs the CreateDB script when the file has no
 * tables. The ApplyCommand, Select and InsertDatasetCommand helpers look up a connection by name
 * and execute text with the caller's parameters. They report failure by returning false, leaving
 * the message in Errors and the exception in Exception. None of the helpers lock anything; callers
 * take LockObject around setting the shared SQLParameter values and running the command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace PilotSearcher.SQL
{
  public static class SQLConnection
  {
    /// <summary>
    /// This lock is never taken inside this class. Node and TasksQueue hold it around each command
    /// that uses the shared SQLParameter objects.
    /// </summary>
    public static object LockObject = new object();
    /// <summary>
    /// Name-to-connection pairs, searched linearly with FindIndex. Each name appears once, because
    /// AddConnection removes the old entry before a new one is added.
    /// </summary>
    private static List<KeyValuePair<string, SQLiteConnection>> _connections = new List<KeyValuePair<string, SQLiteConnection>>();

    const string _cmdConnect = "Data Source={0};";
    const string _msg_NoConnection = "Database connection failed";

    public static string Errors { get; private set; }
    /// <summary>
    /// Holds the last exception caught by any helper. ResetErrors clears only Errors, so this keeps
    /// its value until another exception is caught.
    /// </summary>
    public static Exception Exception { get; private set; }

    public static void ResetErrors()
    {
      Errors = string.Empty;
    }

    /// <summary>
    /// Get connection to exisitng base (return null if not found
    /// </summary>
    private static SQLiteConnection GetConnection(string iDatabase)
    {
      int index = _connections.FindIndex(x => x.Key == iDatabase);
      if (index < 0)
        return null;
      return _connections[index].Value;
    }

    /// <summary>
    /// Create new connection to database, create new base if non exists
    /// </summary>
    private static bool OpenConnection(string iDatabase, string iPath)
    {
      // When called through AddConnection, the name has just been removed, so a new connection for
      // iPath is always created here.
      SQLiteConnection conn = GetConnection(iDatabase);
      if (conn == null)
      {
        //Create new
        conn = new SQLiteConnection(string.Format(_cmdConnect, iPath));
        int index = _connections.FindIndex(x => x.Key == iDatabase);
        if (index < 0)
          _connections.Add(new KeyValuePair<string, SQLiteConnection>(iDatabase, conn));
      }

      try
      {
        // A failed open leaves the unopened connection in the list under iDatabase, so
        // GetConnection still finds it afterwards.
        conn.Open();
      }
      catch (Exception ex)
      {
        Exception = ex;
        Errors = ex.Message;
        return false;
      }

      //SQLite - Check existance of table
      if (conn.GetSchema("Tables").Rows.Count == 0)
      {
        //SQLite - no table, so create new base and index
        return ApplyCommand(iDatabase, Command.CreateDB);
      }

      // This point is reached only when the database already holds at least one table. CreateDB
      // runs only for a database with no tables, so a file holding any other table gets no Nodes
      // or Queue table.
      Migrate();
      return true;
    }

    /// <summary>
    /// Closes the connection but keeps its list entry. RemoveConnection and CloseConnections remove
    /// entries themselves.
    /// </summary>
    private static void CloseConnection(string iDatabase)
    {
      SQLiteConnection conn = GetConnection(iDatabase);
      if (conn != null)
        conn.Close();
    }

    public static bool AddConnection(string iDatabase, string iPath)
    {
      ResetErrors();
      // Any earlier connection under this name is closed and removed first, so the name is opened
      // again with the new path.
      RemoveConnection(iDatabase);
      return OpenConnection(iDatabase, iPath);
    }

    public static void CloseConnections()
    {
      for (int i = 0; i < _connections.Count; i++)
        CloseConnection(_connections[i].Key);//Close
      _connections.Clear();
    }

    public static void RemoveConnection(string iDatabase)
    {
      CloseConnection(iDatabase);
      int index = _connections.FindIndex(x => x.Key == iDatabase);
      if (index >= 0)
        _connections.RemoveAt(index);
    }

    /// <summary>
    /// The three ApplyCommand overloads differ only in how parameters are attached. Each returns
    /// false with Errors set when the name has no connection or when execution throws.
    /// </summary>
    internal static bool ApplyCommand(string iDatabase, string iScript)
    {
      SQLiteConnection conn = GetConnection(iDatabase);
      if (conn == null)
      {
        Errors = _msg_NoConnection;
        return false;
      }

      // Инициализируем SQL-команду
      using (SQLiteCommand cm = new SQLiteCommand(iScript, conn))
      {
        cm.CommandType = CommandType.Text;
        try
        {
          cm.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
          Exception = ex;
          Errors = ex.Message;
          return false;
        }
      }
      return true;
    }

    internal static bool ApplyCommand(string iDatabase, string iScript, SQLiteParameter iParm1)
    {
      SQLiteConnection conn = GetConnection(iDatabase);
      if (conn == null)
      {
        Errors = _msg_NoConnection;
        return false;
      }

      // Инициализируем SQL-команду
      using (SQLiteCommand cm = new SQLiteCommand(conn))
      {
        cm.CommandText = iScript;
        cm.Parameters.Add(iParm1);
        try
        {
          cm.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
          Exception = ex;
          Errors = ex.Message;
          return false;
        }
      }
      return true;
    }

    internal static bool ApplyCommand(string iDatabase, string iScript, SQLiteParameter[] iParms)
    {
      SQLiteConnection conn = GetConnection(iDatabase);
      if (conn == null)
      {
        Errors = _msg_NoConnection;
        return false;
      }

      // Инициализируем SQL-команду
      using (SQLiteCommand cm = new SQLiteCommand(conn))
      {
        cm.CommandText = iScript;
        cm.Parameters.AddRange(iParms);
        try
        {
          cm.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
          Exception = ex;
          Errors = ex.Message;
          return false;
        }
      }
      return true;
    }

    internal static bool Select(string iDatabase, string iScript, SQLiteParameter iParm1, out DataTable oResults)
    {
      // oResults is a new empty table on every path, so a failed call never hands back null.
      oResults = new DataTable();

      SQLiteConnection conn = GetConnection(iDatabase);
      if (conn == null)
      {
        Errors = _msg_NoConnection;
        return false;
      }

      // Инициализируем SQL-команду
      using (SQLiteCommand cm = new SQLiteCommand(conn))
      {
        cm.CommandText = iScript;
        // A null parameter runs the script without parameters, as TasksQueue.Load does for
        // SelectQueue.
        if (iParm1 != null)
          cm.Parameters.Add(iParm1);

        try
        {
          using (SQLiteDataReader dr = cm.ExecuteReader())
          {
            oResults.Load(dr);
          }
        }
        catch (Exception ex)
        {
          Exception = ex;
          Errors = ex.Message;
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Writes every row of iData through iInsertCmd inside one transaction. The parameters'
    /// SourceColumn names pick each value out of the row, so the table's column names must match
    /// them.
    /// </summary>
    internal static bool InsertDatasetCommand(string iDatabase, string iSelectCmd, string iInsertCmd, SQLiteParameter[] iParms, DataTable iData)
    {
      SQLiteConnection conn = GetConnection(iDatabase);
      if (conn == null)
      {
        Errors = _msg_NoConnection;
        return false;
      }

      using (SQLiteTransaction tr = conn.BeginTransaction())
      {
        using (SQLiteCommand cm = new SQLiteCommand(conn))
        {
          // The insert command is bound to the transaction, so all rows it writes commit or roll
          // back together.
          cm.Transaction = tr;
          cm.CommandText = iInsertCmd;
          cm.Parameters.AddRange(iParms);


          using (SQLiteDataAdapter da = new SQLiteDataAdapter(iSelectCmd, conn))
          {
            // Changes are not accepted, so rows stay in the Added state after Update and iData
            // still reads as unsaved to the caller.
            da.AcceptChangesDuringUpdate = false;
            da.AcceptChangesDuringFill = false;
            da.MissingSchemaAction = MissingSchemaAction.Add;
            da.InsertCommand = cm;

            try
            {
              // Update runs the insert command once for each Added row. If a row throws, returning
              // here disposes the transaction without Commit, which rolls back any rows already
              // written.
              da.Update(iData);
            }
            catch (Exception ex)
            {
              Exception = ex;
              Errors = ex.Message;
              return false;
            }
          }
        }
        //Commit
        try
        {
          tr.Commit();
        }
        catch (Exception ex)
        {
          Exception = ex;
          Errors = ex.Message;
          return false;
        }
      }

      return true;
    }

    private static void Migrate()
    {
    }

    #region Commands

    public static class Command
    {
      /// <summary>
      /// One script creates both tables and the RaysHash index. OpenConnection runs it as a single
      /// command text.
      /// </summary>
      public const string CreateDB = @"CREATE TABLE [Nodes] (
              [RaysHash] integer,
              [DraftName] text,
              [DraftGuid] guid,
              [Node] BLOB );
            CREATE INDEX findRays ON [Nodes] ([RaysHash]);
            CREATE TABLE [Queue] (
              [DraftName] text,
              [DraftGuid] guid,
              [Action] integer);
           ";
      public const string InsertData = @"INSERT INTO [Nodes] ( 
            [RaysHash],
            [DraftName],
            [DraftGuid],
            [Node])
          VALUES(
            :RaysHash,
            :DraftName,
            :DraftGuid,
            :Node);";
      public const string DeleteDraftByName = "DELETE FROM  [Nodes] WHERE [DraftName] = :DraftName";
      public const string DeleteDraftByGuid = "DELETE FROM  [Nodes] WHERE [DraftGuid] = :DraftGuid";
      /// <summary>
      /// RaysHash &amp; :RaysHash = 0 is a bit test. Node.Select passes the inverted query mask, so
      /// a row matches only when it has no sector bit outside the query mask.
      /// </summary>
      public const string SelectByHash = "SELECT * FROM  [Nodes] WHERE [RaysHash] & :RaysHash = 0";
      public const string SelectByGuid = "SELECT * FROM  [Nodes] WHERE [DraftGuid] = :DraftGuid";

      public const string InsertQueueData = @"INSERT INTO [Queue] ( 
            [DraftName],
            [DraftGuid],
            [Action])
          VALUES(
            :DraftName,
            :DraftGuid,
            :Action);";
      public const string DeleteQueueByName = "DELETE FROM  [Queue] WHERE [DraftName] = :DraftName";
      public const string DeleteQueueAll = "DELETE FROM  [Queue]";
      public const string SelectQueue = "SELECT * FROM  [Queue]";
    }

    #endregion
  }

  /// <summary>
  /// These parameter objects are shared and reused by every command. Each carries the name bound by
  /// a :Name placeholder and a source column of the same name for the data adapter. Their values
  /// are overwritten on each call, which is why callers hold the lock.
  /// </summary>
  internal static class SQLParameter
  {
    public static SQLiteParameter DraftName = new SQLiteParameter("DraftName", DbType.String, "DraftName");
    public static SQLiteParameter RayIndex = new SQLiteParameter("RaysHash", DbType.Int32, "RaysHash");
    public static SQLiteParameter Data = new SQLiteParameter("Node", DbType.Binary, "Node");
    public static SQLiteParameter DraftGuid = new SQLiteParameter("DraftGuid", DbType.Guid, "DraftGuid");
    public static SQLiteParameter Action = new SQLiteParameter("Action", DbType.Int32, "Action");
  }
}
