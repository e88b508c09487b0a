using System;
using System.Collections.Generic;
using System.Data;

namespace MelbeBex.Common.Protocol
{
  public class DTCLookupCreator
  {
    public DTCLookupCreator()
    {
    }

    /// <summary>
    /// Drops and rebuilds both tables, then gives each file an Id counted from 1 in the order the
    /// folder listing returns them.
    /// </summary>
    public List<string> CreateDatabase(string sourcePath, System.Data.Common.DbConnection connection)
    {
      List<string> stringList = new List<string>();
      System.IO.FileInfo[] files = new System.IO.DirectoryInfo(sourcePath).GetFiles("*.acp");
      List<string> stringList1 = new List<string>();
      stringList1.Add("DROP TABLE IF EXISTS DTCLookup");
      stringList1.Add("DROP TABLE IF EXISTS DTCLookupItems");
      stringList1.Add("CREATE TABLE DTCLookup (Id int primary key, Name nvarchar(255))");
      stringList1.Add("CREATE TABLE DTCLookupItems(DTCLookup_Id int, DTC_Raw nvarchar(10), DTC_Show nvarchar(20), DTC_Type nvarchar(10), Part_Link int, Fault_Link int, Fi_Group int, Ff_Group int, Tech_Info int)");
      // The index statements use MySQL syntax. On other engines they fail, and the message is only
      // added to the list.
      stringList1.Add("ALTER TABLE DTCLookup ADD INDEX dtclookup_name (Name ASC)");
      stringList1.Add("ALTER TABLE DTCLookupItems ADD INDEX dtclookupitems_dtclookupid_dtcraw (DTC_Raw ASC, DTCLookup_Id ASC)");
      if (connection.State != System.Data.ConnectionState.Open)
        connection.Open();
      using System.Data.Common.DbCommand command = connection.CreateCommand();
      foreach (string str1 in stringList1)
      {
        try
        {
          command.CommandText = str1;
          int num = command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
          stringList.Add(ex.Message);
        }
      }
      for (int index = 0; index < files.Length; ++index)
      {
        System.IO.FileInfo fileInfo = files[index];
        string[] strArray = System.IO.File.ReadAllLines(fileInfo.FullName);
        string str1 = "INSERT INTO DTCLookup VALUES ( @id, @name)";
        try
        {
          command.CommandText = str1;
          command.Parameters.Clear();
          AddParameter(command, "@id", index + 1);
          // Replace takes out every ".acp", even in the middle, so "a.acp.acp" becomes "a".
          AddParameter(command, "@name", fileInfo.Name.Replace(".acp", ""));
          int num = command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
          stringList.Add(ex.Message);
        }
        for (int index1 = 0; index1 < strArray.Length; ++index1)
        {
          string str2 = strArray[index1];
          if (!str2.StartsWith("#"))
          {
            // Quotes are removed before the split, so a quoted field can't keep its spaces.
            string str3 = str2.Replace("'", "");
            char[] separator = new char[2]{ ' ', '\t' };
            StringSplitOptions options = StringSplitOptions.RemoveEmptyEntries;
            List<string> list = new List<string>(str3.Split(separator, options));
            // A blank line holds no DTC and is skipped.
            if (list.Count == 0)
              continue;
            // Short lines are padded with "0", so a line "P0100 P0100" gives raw and show with six
            // zeros after them. Tokens after the eighth are dropped.
            while (list.Count < 8)
              list.Add("0");
            string str4 = "INSERT INTO DTCLookupItems VALUES ( @lookupId, @raw, @show, @type, @partLink, @faultLink, @fiGroup, @ffGroup, @techInfo)";
            try
            {
              command.CommandText = str4;
              command.Parameters.Clear();
              // Rows are linked to their file through the same index+1 used for DTCLookup.Id, even
              // if that insert failed.
              AddParameter(command, "@lookupId", index + 1);
              AddParameter(command, "@raw", list[0]);
              AddParameter(command, "@show", list[1]);
              AddParameter(command, "@type", list[2]);
              AddParameter(command, "@partLink", list[3]);
              AddParameter(command, "@faultLink", list[4]);
              AddParameter(command, "@fiGroup", list[5]);
              AddParameter(command, "@ffGroup", list[6]);
              AddParameter(command, "@techInfo", list[7]);
              int num = command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
              stringList.Add(ex.Message);
            }
          }
        }
      }
      return stringList;
    }

    private static void AddParameter(System.Data.Common.DbCommand command, string name, object value)
    {
      System.Data.Common.DbParameter parameter = command.CreateParameter();
      parameter.ParameterName = name;
      parameter.Value = value;
      command.Parameters.Add(parameter);
    }
  }
}
