using Norvivia.Common.Sql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Norvivia.Common
{
    /// <summary>
    /// MS SQL Server operations
    /// </summary>
    public class SqlHelper : IDisposable
    {
        /// <summary>
        /// One connection is shared by all commands. Every statement is sent through
        /// _spExecCommand; the other commands only carry names and parameters.
        /// </summary>
        private readonly SqlConnection _conn;
        private readonly SqlCommand _userCmd;
        private readonly SqlCommand _spExecCommand;
        private readonly SqlCommand _internalCmdStart;
        private readonly SqlCommand _internalCmdEnd;
        /// <summary>
        /// User-added commands. BuildCommand queues the start, user and end commands around them on
        /// a copy, so the list keeps only these.
        /// </summary>
        private readonly List<SqlCommand> _commands;
        private DbDataReader _reader;
        private DbConnectionState _connstate;
        private Dictionary<string, int> _fieldNames;

        /// <summary>
        /// Occured when DB exception handled
        /// </summary>
        public static event EventHandler DbExceptionOccured;

        /// <summary>
        /// Default constructor
        /// </summary>
        public SqlHelper() : this(null, null)
        {
        }

        /// <summary>
        /// Overload constructor
        /// </summary>
        /// <param name="commandText">Command text for UserCmd command</param>
        /// <param name="commandTimeout">Sets the wait time before terminating the attempt to execute a commadn and generate an error</param>
        /// <param name="connectString">Connection String. If null uses C4PPConnectionString. If string is without '=' char uses this as C4Config.GetConnectString parameter</param>
        public SqlHelper(string commandText, int commandTimeout, string connectString = null) : this(commandText, connectString)
        {
            // This overrides the 120 second default, but only for the batched command that
            // actually runs.
            _spExecCommand.CommandTimeout = commandTimeout;
        }

        /// <summary>
        /// Overload constructor
        /// </summary>
        /// <param name="commandText">Command text for UserCmd command</param>
        /// <param name="connectString">Connection String. If null uses C4PPConnectionString. If string is without '=' char uses this as C4Config.GetConnectString parameter</param>
        public SqlHelper(string commandText, string connectString = null)
        {
            // A null or empty value falls back to the named connection string
            // "C4PPConnectionString".
            if (string.IsNullOrEmpty(connectString))
                connectString = "C4PPConnectionString";

            _commands = new List<SqlCommand>();
            // A value containing '=' is used as a full connection string. Any other value is
            // treated as a key to look up in Config.
            var cs = connectString.Contains("=") ? connectString : Config.GetConnectString(connectString);
            _conn = new SqlConnection(cs);
            _conn.StateChange += OnConnectionStateChanged;

            _spExecCommand = new SqlCommand
            {
                Connection = _conn,
                CommandType = CommandType.Text,
                CommandTimeout = 120
            };

            _userCmd = new SqlCommand
            {
                Connection = _conn,
                CommandType = CommandType.StoredProcedure
            };

            if (!string.IsNullOrEmpty(commandText))
                _userCmd.CommandText = commandText;

            // This call marks the batch with the caller's identity before the user command runs.
            _internalCmdStart = new SqlCommand("sys_iSetPersonID", _conn) { CommandType = CommandType.StoredProcedure };
            // Prefers the thread principal, such as a web user, and falls back to the Windows
            // process account when that name is empty.
            var username = Thread.CurrentPrincipal.Identity.Name;
            if (string.IsNullOrEmpty(username))
                username = WindowsIdentity.GetCurrent().Name;

            _internalCmdStart.Parameters.AddWithValue("LogonUser", username);
            _internalCmdEnd = new SqlCommand("sys_iResetPersonID", _conn) { CommandType = CommandType.StoredProcedure };
        }

        /// <summary>
        /// The field initializer runs before the chained constructor body, so every constructor
        /// defaults to true unless the bool overload sets it.
        /// </summary>
        private readonly bool _withStartEndCommand = true;

        /// <summary>
        /// Overload constructor
        /// </summary>
        /// <param name="commandText">Command text for UserCmd command</param>
        /// <param name="withStartEndCommands">True if you want to executes also sys_iSetPersonID ans sys_iResetPersonID procedures, or false if not</param>
        /// <param name="connectString">Connection String. If null uses C4PPConnectionString. If string is without '=' char uses this as C4Config.GetConnectString parameter</param>
        public SqlHelper(string commandText, bool withStartEndCommands, string connectString = null) : this(commandText, connectString)
        {
            _withStartEndCommand = withStartEndCommands;
        }

        /// <summary>
        /// Tracks open and closed states from the connection's events, so OpenConnection and
        /// CloseConnection can skip redundant calls.
        /// </summary>
        private void OnConnectionStateChanged(object sender, StateChangeEventArgs e)
        {
            if (e.CurrentState == ConnectionState.Closed)
                _connstate = DbConnectionState.Closed;

            if (e.CurrentState == ConnectionState.Open)
                _connstate = DbConnectionState.Opened;
        }

        /// <summary>
        /// Adds new command to executing queue
        /// </summary>
        /// <param name="command">Command object</param>
        public void AddCommand(SqlCommand command)
        {
            _commands.Add(command);
        }

        private string _fldprefix = "";

        /// <summary>
        /// Flattens every queued command into one text batch, giving the order start, user command,
        /// added commands, then end, so they all run on one round trip.
        /// </summary>
        private void BuildCommand()
        {
            // Each build starts from an empty text batch and a new column map, so the helper can be
            // executed again.
            _spExecCommand.Parameters.Clear();
            _spExecCommand.CommandType = CommandType.Text;
            _fieldNames = null;
            var commands = new List<SqlCommand>(_commands);
            if (_withStartEndCommand)
            {
                commands.Insert(0, _internalCmdStart);

                if (!string.IsNullOrEmpty(_userCmd.CommandText))
                    commands.Insert(1, _userCmd);

                commands.Add(_internalCmdEnd);
            }
            else if (!string.IsNullOrEmpty(_userCmd.CommandText))
                commands.Insert(0, _userCmd);

            var cmd = new StringBuilder();
            // Every batch reads uncommitted data, meaning dirty reads are possible.
            cmd.Append("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED; ");
            var j = 1;
            foreach (var item in commands)
            {
                // With a stored procedure user command "exec " is added to all items; with a text
                // one only to the stored procedure items, such as the start and end commands.
                var isProc = CommandType == CommandType.StoredProcedure || item.CommandType == CommandType.StoredProcedure;
                if (isProc) cmd.Append("exec ");

                cmd.Append(item.CommandText);
                // Procedure parameters are renamed p1, p2 and so on across the whole batch, which
                // keeps equal names in different commands from colliding. For example, "exec
                // sys_iSetPersonID @LogonUser = @p1; exec X @a = @p2, @b = @p3;". A text item keeps
                // the names its text uses.
                var i = 0;
                foreach (SqlParameter par in item.Parameters)
                {
                    var newpar = new SqlParameter(isProc ? "p" + j : par.ParameterName, par.Value);
                    _spExecCommand.Parameters.Add(newpar);
                    j++;

                    if (!isProc) continue;
                    if (i == 0)
                    {
                        cmd.Append(" @");
                        cmd.Append(par.ParameterName);
                        cmd.Append(" = @");
                        cmd.Append(newpar.ParameterName);
                    }
                    else
                    {
                        cmd.Append(", @");
                        cmd.Append(par.ParameterName);
                        cmd.Append(" = @");
                        cmd.Append(newpar.ParameterName);
                    }
                    i++;
                }

                cmd.Append("; ");
            }
            _spExecCommand.CommandText = cmd.ToString();
        }

        /// <summary>
        /// Runs a single stored procedure directly, not as a text batch, so its return value can be
        /// read back. The start and end commands run on their own around it, in
        /// ExecuteWithReturnValue.
        /// </summary>
        private void BuildCommandWithReturnValue()
        {
            var commands = new List<SqlCommand>(_commands);
            if (!string.IsNullOrEmpty(_userCmd.CommandText))
                commands.Insert(0, _userCmd);

            // Exactly one command must be queued.
            if (commands.Count != 1) throw new Exception("No Command initialized!");

            foreach (var item in commands)
            {
                _spExecCommand.CommandText = item.CommandText;
                _spExecCommand.CommandType = CommandType.StoredProcedure;

                foreach (SqlParameter par in item.Parameters)
                    _spExecCommand.Parameters.Add(new SqlParameter("@" + par.ParameterName, par.Value) { Direction = par.Direction });
            }
        }

        /// <summary>
        /// Adds parameter to command
        /// </summary>
        /// <param name="parameterName">Full name of parameter</param>
        /// <param name="val">Parameter value</param>
        public SqlParameter AddParam(string parameterName, object val)
        {
            // A null value is converted to DBNull so the parameter is sent as SQL NULL.
            if (val == null) val = DBNull.Value;
            return _userCmd.Parameters.AddWithValue(parameterName, val);
        }

        /// <summary>
        /// Clears parameters from current command
        /// </summary>
        public void ClearParameters()
        {
            _userCmd.Parameters.Clear();
            // Also resets the batch so the next Build call starts from empty text and empty
            // parameters.
            _spExecCommand.CommandText = "";
            _spExecCommand.Parameters.Clear();
        }

        /// <summary>
        /// Executes command and returns internal DbDataReader
        /// </summary>
        public DbDataReader GetDataReader()
        {
            BuildCommand();
            OpenConnection();
            try
            {
                _reader = _spExecCommand.ExecuteReader();
            }
            catch (DbException)
            {
                // On failure the reset procedure runs on its own, because the end statement in the
                // batch never ran.
                if (_withStartEndCommand)
                    _internalCmdEnd.ExecuteNonQuery();
                throw;
            }

            return _reader;
        }

        /// <summary>
        /// Executes command as reader
        /// </summary>
        /// <returns>False if no rows found</returns>
        public bool ExecuteReader()
        {
            BuildCommand();
            OpenConnection();
            try
            {
                _reader = _spExecCommand.ExecuteReader();
            }
            catch (SqlException sqle)
            {
                // Error 232 gets exactly one retry. The connection is reopened first if its state
                // is not Opened.
                if (sqle.Number == 232) // Podiva sa ci nebola odoslana nejaka transakcia.
                {
                    OpenConnection();
                    try
                    {
                        _reader = _spExecCommand.ExecuteReader();
                    }
                    catch (SqlException sqlex)
                    {
                        if (_withStartEndCommand)
                            _internalCmdEnd.ExecuteNonQuery();

                        // Error 50000 is the number RAISERROR gives user messages. These are
                        // wrapped as SqlHelperException and raised on the static event before
                        // being thrown.
                        if (sqlex.Number == 50000)
                        {
                            var ex = new SqlHelperException(sqlex.Message, sqlex);
                            DbExceptionOccured?.Invoke(ex, new EventArgs());
                            throw ex;
                        }
                        throw;
                    }
                }
                else
                {
                    if (_withStartEndCommand)
                        _internalCmdEnd.ExecuteNonQuery();

                    if (sqle.Number == 50000)
                    {
                        var ex = new SqlHelperException(sqle.Message, sqle);
                        DbExceptionOccured?.Invoke(ex, new EventArgs());
                        throw ex;
                    }
                    throw;
                }

            }

            // HasRows reflects only the first result set.
            return (_reader != null && _reader.HasRows);
        }

        /// <summary>
        /// Reads a row line
        /// </summary>
        public bool Read()
        {
            return _reader.Read();
        }

        /// <summary>
        /// Move on next recordset
        /// </summary>
        public bool MoveToNextResult()
        {
            _fieldNames = null;
            return _reader.NextResult();
        }

        #region SQLHelper object filling

        /// <summary>
        /// Execute procedure registered by SQLSelectProcAttribute attribute and fill tofill object.
        /// </summary>
        /// <param name="tofill">Filled object</param>
        public object SelectObject(object tofill)
        {
            // Runs the class's select procedure and returns the filled object. Returns null when
            // there is no row.
            if (tofill == null)
                return null;

            // The attribute is not inherited, so it must be declared on the runtime type itself.
            var attr = (SelectProcNameAttribute[])tofill.GetType().GetCustomAttributes(typeof(SelectProcNameAttribute), false);

            if (attr.Length == 1)
            {
                if (attr[0].Name == " " || attr[0].Name == string.Empty)
                    throw new SqlHelperException("SelectProcNameAttribute.Name is empty string.");

                CommandText = attr[0].Name;
            }
            else throw new SqlHelperException("SelectProcNameAttribute was not provided.");

            if (ExecuteReader())
            {
                if (Read())
                {
                    tofill = FillObject(tofill);

                    if (Read()) throw new SqlHelperException("More then one row was returned, when only one was expected");
                    return tofill;
                }
            }

            return null;
        }

        /// <summary>
        /// Executes modify procedure
        /// </summary>
        /// <param name="tofill">Filled object</param>
        public object ModifyObject(object tofill)
        {
            if (tofill == null)
                return null;

            var attr = (ModifyProcNameAttribute[])tofill.GetType().GetCustomAttributes(typeof(ModifyProcNameAttribute), false);

            if (attr.Length == 1)
            {
                if (attr[0].Name == " " || attr[0].Name == string.Empty)
                    throw new SqlHelperException("ModifyProcNameAttribute.Name is empty string.");

                CommandText = attr[0].Name;
            }
            else throw new SqlHelperException("ModifyProcNameAttribute was not provided.");

            // Sends the updatable fields as parameters before executing.
            GetParams(tofill);

            if (ExecuteReader())
            {
                if (Read())
                {
                    tofill = FillObject(tofill);

                    if (Read()) throw new SqlHelperException("More then one row was returned, when only one was expected");
                    return tofill;
                }
            }

            return null;
        }

        /// <summary>
        /// Fills dataset into tofill object
        /// </summary>
        /// <param name="tofill">Filled object</param>
        public object FillObject(object tofill)
        {
            if (tofill == null)
                return null;

            int j = 0;
            Type entityType = tofill.GetType();
            var properties = entityType.GetProperties();
            // Unlike the Select and Modify attributes, DbTable is looked up including inherited
            // attributes.
            var attribs = (DbTableAttribute[])entityType.GetCustomAttributes(typeof(DbTableAttribute), true);
            if (attribs.Length != 0)
            {
                _fldprefix += attribs[0].Table + "_";
                // j records how much prefix this level added, so the Substring at the end removes
                // exactly that many characters. For example, "Order_" adds 6.
                j = j + attribs[0].Table.Length + 1;
            }

            for (var i = 0; i < properties.Length; i++)
            {
                var prop = properties[i];
                var readinside = (DbReadInsideAttribute[])prop.GetCustomAttributes(typeof(DbReadInsideAttribute), true);
                var fldattr = (DbFieldAttribute[])prop.GetCustomAttributes(typeof(DbFieldAttribute), true);

                if (readinside.Length != 0 && readinside[0].ReadInside)
                {
                    var jj = 0;
                    if (fldattr.Length != 0)
                    {
                        _fldprefix += fldattr[0].Field + "_";
                        jj = fldattr[0].Field.Length + 1;
                    }

                    var readin = prop.GetValue(tofill, null);
                    // The nested object is filled using the accumulated prefix. If the property is
                    // null, nothing is filled, but the prefix is still stripped.
                    FillObject(readin);

                    if (prop.PropertyType.IsValueType)
                        prop.SetValue(tofill, readin, null);

                    _fldprefix = _fldprefix.Substring(0, _fldprefix.Length - jj);
                }
                else if (fldattr.Length != 0)
                {
                    var fld = fldattr[0].Field;
                    var value = _reader.GetValue(_reader.GetOrdinal(_fldprefix + fld));
                    // A NULL column leaves the property at its current value.
                    if (value != DBNull.Value)
                        switch (value)
                        {
                            // MONEY columns arrive as decimal. They are converted to the property's
                            // type, or to its underlying type when it is nullable.
                            case decimal d:
                                // SQL in MONEY datatype returns decimal
                                prop.SetValue(tofill, Convert.ChangeType(d, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType));
                                break;
                            default:
                                prop.SetValue(tofill, value);
                                break;
                        }
                }
            }

            _fldprefix = _fldprefix.Substring(0, _fldprefix.Length - j);
            return tofill;
        }

        /// <summary>
        /// Fills object by creating a new instance from specified dataset proccessing action.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="fillingFunction">Filling function.</param>
        public T SingleOrDefault<T>(Func<DbDataReader, T> fillingFunction)
        {
            // Reads from the current result set. Returns default when it is empty and throws when
            // it has more than one row.
            if (!_reader.Read())
                return default(T);

            T obj = fillingFunction(_reader);
            if (_reader.Read()) throw new SqlHelperException("Multiple records were returned.");
            return obj;
        }

        /// <summary>
        /// Forwards through dataset proccessing filling workflow for all rows.
        /// </summary>
        /// <typeparam name="T">Return List type</typeparam>
        /// <param name="fillingFunction">External action</param>
        public IList<T> FillMultiple<T>(Func<DbDataReader, T> fillingFunction)
        {
            List<T> listitems = new List<T>();
            while (_reader.Read())
            {
                listitems.Add(fillingFunction(_reader));
            }

            return listitems;
        }

        /// <summary>
        /// Creates dictionary with fields name and their position in dataset
        /// </summary>
        void BuildColumnsNamesDictionary()
        {
            // The column map is built on first use for the current result set; MoveToNextResult
            // and each new execution drop it so the next set gets its own.
            _fieldNames = new Dictionary<string, int>(_reader.FieldCount);
            for (var i = 0; i < _reader.FieldCount; i++)
                _fieldNames.Add(_reader.GetName(i), i);
        }

        /// <summary>
        /// Gets ordinal by field name.
        /// </summary>
        /// <param name="fieldName">Field name</param>
        public int GetOrdinal(string fieldName)
        {
            if (_fieldNames == null)
                BuildColumnsNamesDictionary();

            // Throws KeyNotFoundException for an unknown field. HasField can be used to test
            // first.
            return _fieldNames[fieldName];
        }

        /// <summary>
        /// Indicates dataset contains the specified field.
        /// </summary>
        /// <param name="fieldName">Field name</param>
        public bool HasField(string fieldName)
        {
            if (_fieldNames == null)
                BuildColumnsNamesDictionary();

            return _fieldNames.ContainsKey(fieldName);
        }

        /// <summary>
        /// Get parameters from class object by reflection
        /// </summary>
        /// <param name="tofill">Filled object</param>
        public void GetParams(object tofill)
        {
            if (tofill == null)
                return;

            var j = 0;
            Type entityType = tofill.GetType();
            var properties = entityType.GetProperties();

            var attribs = (DbTableAttribute[])entityType.GetCustomAttributes(typeof(DbTableAttribute), true);
            if (attribs.Length != 0)
            {
                _fldprefix += attribs[0].Table + "_";
                j = j + attribs[0].Table.Length + 1;
            }

            for (var i = 0; i < properties.Length; i++)
            {
                var prop = properties[i];
                var readinside = (DbReadInsideAttribute[])prop.GetCustomAttributes(typeof(DbReadInsideAttribute), true);
                var fldattr = (DbFieldAttribute[])prop.GetCustomAttributes(typeof(DbFieldAttribute), true);

                if (readinside.Length != 0 && readinside[0].ReadInside)
                {
                    var jj = 0;

                    if (fldattr.Length != 0)
                    {
                        _fldprefix += fldattr[0].Field + "_";
                        jj = fldattr[0].Field.Length + 1;
                    }

                    var readin = prop.GetValue(tofill, null);
                    GetParams(readin);

                    _fldprefix = _fldprefix.Substring(0, _fldprefix.Length - jj);
                }
                else if ((fldattr.Length != 0) && (fldattr[0].IsUpdatable))
                {
                    string fld = fldattr[0].Field;

                    object val = properties[i].GetValue(tofill, null);
                    if (val is DateTime dt)
                    {
                        // DateTime.MinValue is treated as "no value" and sent as NULL.
                        if (dt == DateTime.MinValue)
                            val = null;
                    }

                    AddParam(_fldprefix + fld, val);
                }
            }

            _fldprefix = _fldprefix.Substring(0, _fldprefix.Length - j);
        }

        /// <summary>
        /// Executes command and reading single row from dataset which fills defined object
        /// </summary>
        /// <param name="tofill">Filled object</param>
        public object ExecuteAndFillObject(object tofill)
        {
            if (ExecuteReader())
            {
                if (Read())
                {
                    tofill = FillObject(tofill);

                    if (Read()) throw new SqlHelperException("More then one row was returned, when only one was expected");
                }
            }

            // The reader is closed here even when no row was found.
            _reader.Close();
            return tofill;
        }

        #endregion SQLHelper object filling

        #region DataReader Accessor

        /// <summary>
        /// Gets field value by field name.
        /// </summary>
        /// <param name="fieldName">Field name</param>
        public Guid? GetGuid(string fieldName)
        {
            if (!HasField(fieldName))
                return null;

            var ordinal = GetOrdinal(fieldName);
            return _reader.IsDBNull(ordinal) ? null : (Guid?)_reader.GetGuid(ordinal);
        }

        /// <summary>
        /// Gets field value by field name.
        /// </summary>
        /// <param name="fieldName">Field name</param>
        public string GetString(string fieldName)
        {
            if (!HasField(fieldName))
                return null;

            var ordinal = GetOrdinal(fieldName);
            return _reader.IsDBNull(ordinal) ? null : _reader.GetString(ordinal);
        }

        /// <summary>
        /// Gets field value by field name.
        /// </summary>
        /// <param name="fieldName">Field name</param>
        public object GetValue(string fieldName)
        {
            if (!HasField(fieldName))
                return null;

            var ordinal = GetOrdinal(fieldName);
            return _reader.IsDBNull(ordinal) ? null : _reader.GetValue(ordinal);
        }

        /// <summary>
        /// Gets field value by field name.
        /// </summary>
        /// <param name="fieldName">Field name</param>
        public int? GetInt32(string fieldName)
        {
            if (!HasField(fieldName))
                return null;

            var ordinal = GetOrdinal(fieldName);
            return _reader.IsDBNull(ordinal) ? null : (int?)_reader.GetInt32(ordinal);
        }
        #endregion DataReader Accessor

        #region Execute

        /// <summary>
        /// Executes command without returning any values
        /// </summary>
        public bool ExecuteNonQuery()
        {
            BuildCommand();
            OpenConnection();
            try
            {
                _spExecCommand.ExecuteNonQuery();
            }
            catch (SqlException sqle)
            {
                if (sqle.Number == 232) // Check if transaction was sent
                {
                    OpenConnection();
                    try
                    {
                        _spExecCommand.ExecuteNonQuery();
                    }
                    catch (SqlException sqlex)
                    {
                        if (_withStartEndCommand)
                            _internalCmdEnd.ExecuteNonQuery();

                        if (sqlex.Number == 50000)
                        {
                            var ex = new SqlHelperException(sqlex.Message, sqlex);
                            DbExceptionOccured?.Invoke(ex, new EventArgs());
                            throw ex;
                        }
                        throw;
                    }
                }
                else
                {
                    if (_withStartEndCommand)
                        _internalCmdEnd.ExecuteNonQuery();

                    if (sqle.Number == 50000)
                    {
                        var ex = new SqlHelperException(sqle.Message, sqle);
                        DbExceptionOccured?.Invoke(ex, new EventArgs());
                        throw ex;
                    }
                    throw;
                }

            }

            // Clears the user parameters and the batch, so the helper can be reused with new
            // parameters.
            ClearParameters();

            return true;
        }

        /// <summary>
        /// Executes with returning value from lastOutpu parameter
        /// </summary>
        /// <returns>Integer value from sp output parameter</returns>
        public int ExecuteWithReturnValue()
        {
            var par = new SqlParameter("RETURN_VALUE", SqlDbType.Int);
            par.Direction = ParameterDirection.ReturnValue;
            // The ReturnValue parameter is added to the user command, and the build step copies it
            // over as "@RETURN_VALUE".
            _userCmd.Parameters.Add(par);

            BuildCommandWithReturnValue();
            OpenConnection();
            if (_withStartEndCommand)
                _internalCmdStart.ExecuteNonQuery();
            try
            {
                _spExecCommand.ExecuteNonQuery();
            }
            catch (SqlException sqle)
            {
                if (sqle.Number == 232) // Podiva sa ci nebola odoslana nejaka transakcia.
                {
                    OpenConnection();
                    try
                    {
                        _spExecCommand.ExecuteNonQuery();
                    }
                    catch (SqlException sqlex)
                    {
                        if (_withStartEndCommand)
                            _internalCmdEnd.ExecuteNonQuery();

                        if (sqlex.Number == 50000)
                        {
                            var ex = new SqlHelperException(sqlex.Message, sqlex);
                            DbExceptionOccured?.Invoke(ex, new EventArgs());
                            throw ex;
                        }
                        throw;
                    }
                }
                else
                {
                    if (_withStartEndCommand)
                        _internalCmdEnd.ExecuteNonQuery();

                    if (sqle.Number == 50000)
                    {
                        var ex = new SqlHelperException(sqle.Message, sqle);
                        DbExceptionOccured?.Invoke(ex, new EventArgs());
                        throw ex;
                    }
                    throw;
                }

            }

            if (_withStartEndCommand)
                _internalCmdEnd.ExecuteNonQuery();

            // Read after execution, once the procedure's return value has been set on the
            // parameter.
            var ret_val = (int)_spExecCommand.Parameters["@RETURN_VALUE"].Value;
            ClearParameters();
            return ret_val;
        }
        #endregion Execute

        #region Connection

        private void OpenConnection()
        {
            // Opens only when the tracked state is not Opened, so repeated Execute calls reuse the
            // live connection.
            if (_connstate != DbConnectionState.Opened)
                _conn.Open();
        }

        private void CloseConnection()
        {
            if (_connstate != DbConnectionState.Closed)
                _conn.Close();
        }

        /// <summary>
        /// Close and dispose SqlHelper
        /// </summary>
        public void Close()
        {
            // Clears the parameters and command text, then disposes.
            ClearParameters();
            CommandText = string.Empty;
            Dispose();
        }
        #endregion Connection

        #region SqlCommand Accessor

        /// <summary>
        /// Gets or sets the sp command text.
        /// </summary>
        /// <value>The command text.</value>
        public string CommandText
        {
            get { return _userCmd.CommandText; }
            set { _userCmd.CommandText = value; }
        }

        /// <summary>
        /// Gets or sets the sp command type.
        /// </summary>
        /// <value>The command type.</value>
        public CommandType CommandType
        {
            get { return _userCmd.CommandType; }
            set { _userCmd.CommandType = value; }
        }
        #endregion SqlCommand Accessor

        #region IDisposable member.

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The reader is closed before the connection. Commands and the connection are then
                // disposed.
                if (_reader != null && !_reader.IsClosed)
                    _reader.Close();

                CloseConnection();
                if (_internalCmdEnd != null) _internalCmdEnd.Dispose();
                if (_internalCmdStart != null) _internalCmdStart.Dispose();
                if (_userCmd != null) _userCmd.Dispose();

                if (_conn != null) _conn.Dispose();
                if (_spExecCommand != null) _spExecCommand.Dispose();

                // GC.SuppressFinalize is called only on the disposing path.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable member.
    }

    /// <summary>
    /// Represents SQL exceptions in the SqlHelper class.
    /// </summary>
    [Serializable]
    public class SqlHelperException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SqlHelperException"/> class.
        /// </summary>
        public SqlHelperException() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="SqlHelperException"/> class with a specified error message.
        /// </summary>
        public SqlHelperException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlHelperException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        public SqlHelperException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlHelperException"/> class with serialized data.
        /// </summary>
        protected SqlHelperException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
