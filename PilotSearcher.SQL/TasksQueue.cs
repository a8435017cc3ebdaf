/*
 * Persists a queue of draft actions as the full contents of the Queue table. Save replaces every
 * row with entries built from three parallel lists, and Load reads all rows back into three
 * parallel lists. Both methods report failure by returning false, with the message left in
 * SQLConnection.Errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace PilotSearcher.SQL
{
  public class TasksQueue
  {
    static private bool Delete(string iDatabase)
    {
      bool result;
      lock (SQLConnection.LockObject)
      {
        result = SQLConnection.ApplyCommand(
          iDatabase,
          SQLConnection.Command.DeleteQueueAll);
      }
      return result;
    }

    static public bool Save(string iDatabase, List<string> iDraftNames, List<Guid> iDraftGUIDs, List<int> iActions)
    {
      SQLConnection.ResetErrors();
      // Clearing runs as a separate command before the insert transaction. If the insert then
      // fails, the queue is left empty rather than holding the old rows.
      if (!Delete(iDatabase))
        return false;

      //Data
      DataTable table = new DataTable();
      // The columns are named after the shared parameters, so their SourceColumn mapping finds
      // each value when InsertDatasetCommand writes the rows.
      table.Columns.Add(SQLParameter.DraftName.ParameterName, typeof(string));
      table.Columns.Add(SQLParameter.DraftGuid.ParameterName, typeof(Guid));
      table.Columns.Add(SQLParameter.Action.ParameterName, typeof(int));

      // iDraftNames sets the count. iDraftGUIDs and iActions need at least as many items, or
      // indexing throws ArgumentOutOfRangeException.
      for (int i = 0; i < iDraftNames.Count; i++)
      {
        DataRow row = table.NewRow();
        row["DraftName"] = iDraftNames[i];
        row["DraftGuid"] = iDraftGUIDs[i];
        row["Action"] = iActions[i];
        table.Rows.Add(row);
      }

      //and insert it in database
      lock (SQLConnection.LockObject)
      {
        if (!SQLConnection.InsertDatasetCommand(
          iDatabase,
          SQLConnection.Command.SelectQueue,
          SQLConnection.Command.InsertQueueData,
          new SQLiteParameter[] {
            SQLParameter.DraftName,
            SQLParameter.DraftGuid,
            SQLParameter.Action},
          table))
          return false;
      }

      return true;
    }

    static public bool Load(string iDatabase, out List<string> oDraftNames, out List<Guid> oDraftGUIDs, out List<int> oAction)
    {
      oDraftNames = new List<string>();
      oDraftGUIDs = new List<Guid>();
      oAction = new List<int>();
      SQLConnection.ResetErrors();

      System.Data.DataTable table = null;
      lock (SQLConnection.LockObject)
      {
        //Select with full table scan, pretty fast
        if (!SQLConnection.Select(
          iDatabase,
          SQLConnection.Command.SelectQueue,
          null,
          out table))
        {
          // On failure the output lists stay empty, and the result is true only if no error text
          // was recorded.
          return string.IsNullOrEmpty(SQLConnection.Errors);
        }
      }

      foreach (System.Data.DataRow row in table.Rows)
      {
        oDraftNames.Add(row["DraftName"].ToString());
        // The guid is parsed back from the text form of the DraftGuid column. Convert.ToInt32
        // accepts whichever numeric type the reader produced for Action.
        oDraftGUIDs.Add(new Guid(row["DraftGuid"].ToString()));
        oAction.Add(Convert.ToInt32(row["Action"]));
      }
      return true;
    }
  }
}
