/*
 * Rebuilds two lookup tables from the .acp files in a directory. It drops and recreates DTCLookup
 * and DTCLookupItems, then adds one DTCLookup row per file. It also adds one item row per token
 * line of that file, and both rows share the file's id. A failing SQL statement adds its message
 * to the returned list rather than stopping the run. One command object is reused throughout, with
 * its parameters cleared before each insert.
 */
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

    public List<string> CreateDatabase(string sourcePath, System.Data.Common.DbConnection connection)
    {
      List<string> errors = new List<string>();
      // File ids are taken from this array's order, so the first file returned gets id 1.
      System.IO.FileInfo[] files = new System.IO.DirectoryInfo(sourcePath).GetFiles("*.acp");
      List<string> statements = new List<string>();
      statements.Add("DROP TABLE IF EXISTS DTCLookup");
      statements.Add("DROP TABLE IF EXISTS DTCLookupItems");
      statements.Add("CREATE TABLE DTCLookup (Id int primary key, Name nvarchar(255))");
      statements.Add("CREATE TABLE DTCLookupItems(DTCLookup_Id int, DTC_Raw nvarchar(10), DTC_Show nvarchar(20), DTC_Type nvarchar(10), Part_Link int, Fault_Link int, Fi_Group int, Ff_Group int, Tech_Info int)");
      // These index statements run after the creates, so the tables exist by the time they run.
      statements.Add("ALTER TABLE DTCLookup ADD INDEX dtclookup_name (Name ASC)");
      statements.Add("ALTER TABLE DTCLookupItems ADD INDEX dtclookupitems_dtclookupid_dtcraw (DTC_Raw ASC, DTCLookup_Id ASC)");
      // The connection is opened here if needed but never closed, so the caller keeps ownership of
      // it.
      if (connection.State != System.Data.ConnectionState.Open)
        connection.Open();
      using System.Data.Common.DbCommand command = connection.CreateCommand();
      foreach (string statement in statements)
      {
        try
        {
          command.CommandText = statement;
          command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
          errors.Add(ex.Message);
        }
      }
      for (int index = 0; index < files.Length; ++index)
      {
        System.IO.FileInfo fileInfo = files[index];
        // This read is outside any try, so an unreadable file throws out of the method instead of
        // being listed as an error.
        string[] lines = System.IO.File.ReadAllLines(fileInfo.FullName);
        try
        {
          command.CommandText = "INSERT INTO DTCLookup VALUES ( @id, @name)";
          command.Parameters.Clear();
          AddParameter(command, "@id", index + 1);
          // Every ".acp" in the name is removed, so "P1.acp" is stored as "P1".
          AddParameter(command, "@name", fileInfo.Name.Replace(".acp", ""));
          command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
          errors.Add(ex.Message);
        }
        foreach (string line in lines)
        {
          // Only a "#" in the first column marks a comment; " #x" is treated as data.
          if (!line.StartsWith("#"))
          {
            // Quotes are stripped before splitting on spaces and tabs, so "'P0100'\tP0100" gives
            // the tokens P0100 and P0100.
            List<string> fields = new List<string>(line.Replace("'", "").Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            // A blank line holds no DTC and is skipped.
            if (fields.Count == 0)
              continue;
            // Short lines are padded with "0", so a line "P0100 P0100" gives raw and show with six
            // zeros after them. Tokens after the eighth are dropped.
            while (fields.Count < 8)
              fields.Add("0");
            try
            {
              command.CommandText = "INSERT INTO DTCLookupItems VALUES ( @lookupId, @raw, @show, @type, @partLink, @faultLink, @fiGroup, @ffGroup, @techInfo)";
              command.Parameters.Clear();
              AddParameter(command, "@lookupId", index + 1);
              AddParameter(command, "@raw", fields[0]);
              AddParameter(command, "@show", fields[1]);
              AddParameter(command, "@type", fields[2]);
              // This and the later int columns receive the token text as a string, including any
              // "0" padding.
              AddParameter(command, "@partLink", fields[3]);
              AddParameter(command, "@faultLink", fields[4]);
              AddParameter(command, "@fiGroup", fields[5]);
              AddParameter(command, "@ffGroup", fields[6]);
              AddParameter(command, "@techInfo", fields[7]);
              command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
              // A failed line is recorded and the next line is still tried.
              errors.Add(ex.Message);
            }
          }
        }
      }
      // The list is empty when every statement succeeded.
      return errors;
    }

    /// <summary>
    /// The parameter comes from the command, so it is of the provider's own type; its database type
    /// is left to the provider to infer from the value.
    /// </summary>
    private static void AddParameter(System.Data.Common.DbCommand command, string name, object value)
    {
      System.Data.Common.DbParameter parameter = command.CreateParameter();
      parameter.ParameterName = name;
      parameter.Value = value;
      command.Parameters.Add(parameter);
    }
  }
}
