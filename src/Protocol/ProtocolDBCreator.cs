/*
 * Builds protocol databases in two forms. The first is an encrypted SQL Server Compact file whose
 * Protocol table maps a name to its text. That file is filled one row at a time through a
 * connection and a command that are kept in fields across InsertProtocol calls and released in
 * Dispose. The second form is an obdprotocol table filled from .acp files on a connection the
 * caller supplies. That second path keeps no state and returns error messages instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Text;

namespace MelbeBex.Common.Protocol
{
  public class ProtocolDBCreator : IDisposable
  {
    /// <summary>
    /// Null means no database file exists yet; Dispose checks this before compacting.
    /// </summary>
    private string connectionString;
    private SqlCeConnection connection;
    private SqlCeCommand cmd;

    public ProtocolDBCreator()
    {
    }

    /// <summary>
    /// CreateDatabase must run first, because InsertProtocol builds its connection, and Dispose
    /// compacts the file, from the connection string set here.
    /// </summary>
    public void CreateDatabase(string outpath, string password, bool usePPC2003Compabilty)
    {
      // The password is placed directly into the string, so outpath "p.sdf" and password "x" give
      // "Data Source=p.sdf; Encrypt = TRUE; Password=x;Max Database Size=1024".
      this.connectionString = "Data Source=" + outpath + "; Encrypt = TRUE; Password=" + password + ";Max Database Size=1024";
      if (usePPC2003Compabilty)
        this.connectionString += ";encryption mode=ppc2003 compatibility";
      using (SqlCeEngine sqlCeEngine = new SqlCeEngine(this.connectionString))
      {
        try
        {
          sqlCeEngine.CreateDatabase();
        }
        catch
        {
          // No database was made, so Dispose has none to compact.
          this.connectionString = null;
          throw;
        }
      }
      // This short-lived connection only creates the table and is closed before InsertProtocol
      // opens its own.
      using (SqlCeConnection sqlCeConnection = new SqlCeConnection(this.connectionString))
      {
        sqlCeConnection.Open();
        using SqlCeCommand create = sqlCeConnection.CreateCommand();
        // Prot is the key, so inserting a name twice fails inside InsertProtocol.
        create.CommandText = "CREATE TABLE Protocol (Prot nvarchar(255) PRIMARY KEY, Protokoll ntext)";
        create.ExecuteNonQuery();
      }
    }

    public void InsertProtocol(string name, string data)
    {
      // A connection that was closed after an earlier call is reopened instead of replaced.
      if (this.connection == null || this.connection.State != System.Data.ConnectionState.Open)
      {
        if (this.connection == null)
          this.connection = new SqlCeConnection(this.connectionString);
        this.connection.Open();
      }
      if (this.cmd == null)
        this.cmd = this.connection.CreateCommand();
      // TableDirect opens the Protocol table itself without a query, which lets the updatable
      // result set create and insert records.
      this.cmd.CommandText = "Protocol";
      this.cmd.CommandType = System.Data.CommandType.TableDirect;
      using (SqlCeResultSet resultSet = this.cmd.ExecuteResultSet(ResultSetOptions.Updatable))
      {
        SqlCeUpdatableRecord record = resultSet.CreateRecord();
        // Ordinals 0 and 1 follow the column order of the CREATE TABLE: Prot, then Protokoll.
        record.SetString(0, name);
        record.SetString(1, data);
        try
        {
          resultSet.Insert(record);
        }
        catch (Exception ex)
        {
          // A failed insert, such as a duplicate name, is only written to the console, and the
          // caller is not told.
          Console.WriteLine(ex.Message);
        }
      }
    }

    public List<string> CreateMySqlOBDProtocolDatabase(string sourcePath, System.Data.Common.DbConnection connection)
    {
      List<string> errors = new List<string>();
      System.IO.FileInfo[] files = new System.IO.DirectoryInfo(sourcePath).GetFiles("*.acp");
      List<string> statements = new List<string>();
      statements.Add("DROP TABLE IF EXISTS obdprotocol");
      statements.Add("CREATE TABLE obdprotocol (Name VARCHAR(255) PRIMARY KEY, Data LONGTEXT)");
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
      foreach (System.IO.FileInfo fileInfo in files)
      {
        List<string> lines = new List<string>(System.IO.File.ReadAllLines(fileInfo.FullName, Encoding.Default));
        // A file whose name starts with "9" is skipped entirely unless one of its lines begins "R
        // 9".
        if (fileInfo.Name.StartsWith("9") && !lines.Exists(s => s.StartsWith("R 9")))
          continue;
        // A "#" line is dropped unless its text equals the first line, so a leading header comment
        // stays.
        lines.RemoveAll(s => s.StartsWith("#") && lines.IndexOf(s) != 0);
        // Case-insensitively, this drops empty lines and lines starting with D, A, WR, T, C or "E
        // " with its space, so "wr 1" goes but "E1" stays.
        lines.RemoveAll(s => s.Length == 0 || s.StartsWith("D", StringComparison.OrdinalIgnoreCase) || (s.StartsWith("A", StringComparison.OrdinalIgnoreCase) || s.StartsWith("WR", StringComparison.OrdinalIgnoreCase)) || (s.StartsWith("T", StringComparison.OrdinalIgnoreCase) || s.StartsWith("C", StringComparison.OrdinalIgnoreCase) || (s.StartsWith("E ", StringComparison.OrdinalIgnoreCase) || s.StartsWith("CS", StringComparison.OrdinalIgnoreCase))));
        StringBuilder sb = new StringBuilder();
        // Each kept line is followed by a newline, the last one included.
        lines.ForEach(s => sb.AppendLine(s));
        try
        {
          command.CommandText = "INSERT INTO obdprotocol VALUES ( @name, @data)";
          command.Parameters.Clear();
          // The bare file name is the key, so a second file with the same name records an error.
          AddParameter(command, "@name", System.IO.Path.GetFileNameWithoutExtension(fileInfo.FullName));
          AddParameter(command, "@data", sb.ToString());
          command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
          errors.Add(ex.Message);
        }
      }
      return errors;
    }

    private static void AddParameter(System.Data.Common.DbCommand command, string name, object value)
    {
      System.Data.Common.DbParameter parameter = command.CreateParameter();
      parameter.ParameterName = name;
      parameter.Value = value;
      command.Parameters.Add(parameter);
    }

    /// <summary>
    /// The command is released before the connection it was created from.
    /// </summary>
    public void Dispose()
    {
      if (this.cmd != null)
        this.cmd.Dispose();
      if (this.connection != null)
        this.connection.Dispose();
      // Compacting needs the connection to be closed first, so this runs after both disposals, and
      // only when CreateDatabase has made the file.
      if (this.connectionString == null)
        return;
      // A null destination compacts the file in place.
      using (SqlCeEngine sqlCeEngine = new SqlCeEngine(this.connectionString))
        sqlCeEngine.Compact(null);
    }
  }
}
