using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Data.OleDb;
using System.Configuration;
using System.Data;
using JaldaVo.Chronos.Plugin.Security;
using System.Data.SQLite;
using System.Data.Odbc;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace JaldaVo.Chronos.Plugin.AdvancedToolkit
{
    /// <summary>
    /// With this attribute you enable a Chronos task to get the <see cref="System.Data.Common.DbProviderFactory"/>s
    /// available on the current machine shown in the drop-down list of reflected controls.
    /// Use them for a property, that corresponds to a field with the same name in the help mark-up. (E.g. property 'Provider' --> '$Provider$' in help file)
    /// </summary>
    public class DBProviderAttribute : Attribute, System.Collections.IEnumerable
    {
        public class ProviderInfo
        {
            public bool IsOleDb;
            public string InvariantName;
            public string DisplayName;

            public override string ToString()
            {
                return DisplayName;
            }
        }

        private static readonly (string nonOleDisplayName, string userDisplayName)?[] mTranslations = new (string, string)?[]
        {
            ( "Microsoft Office 12.0 Access Database Engine OLE DB Provider", "Microsoft Access .accdb (OLE)" ),
            ( "Microsoft Jet 4.0 OLE DB Provider", "Microsoft Access .mdb (OLE)" ),
            ( "SqlClient", "Microsoft SQL Server" ),

        };

        public System.Collections.IEnumerator GetEnumerator()
        {
            return GetProviders().GetEnumerator();
        }


        /// <summary>
        /// retrieves all DB providers found on the system
        /// </summary>
        /// <remarks>always called in the UI thread</remarks>
        public static IEnumerable<ProviderInfo> GetProviders()
        {
            List<ProviderInfo> results = new List<ProviderInfo>();

            // NOTE: DbProviderFactories.GetFactoryClasses() re-runs the search for factories instead of just returning the cached info, as the docs say
            // Skipping the re-run for performance reasons, as the factories won't be modified by programs (or will they?). Also avoids trouble with assemblies
            // that contain more than one type that implements a factory, however we lose flexibilty in case a factory throws an exception in its Create... member.
            foreach (DataRow factory in DbProviderFactories.GetFactoryClasses().Rows)
            {
                // Column 2 of the factory table holds the invariant name; OLE DB is excluded here
                // because its providers are listed one by one from the OLE DB enumerator below.
                string invariantName = $"{factory[2]}";
                if (invariantName != DBTaskBase.OleDbInvariantName)    // we're currently done with this one for ODBC, can use OLE DB instead for now
                {
                    string dispName = $"{factory[0]}".Replace(" Data Provider", "");
                    dispName = TranslateForUser(dispName);
                    results.Add(new ProviderInfo { IsOleDb = false, DisplayName = dispName, InvariantName = invariantName });
                }
            }

            // it is advised to use the following instead of OleDbEnumerator.GetRootEnumerator()
            // see http://msdn.microsoft.com/de-de/library/ms189897.aspx for details
            foreach (DataRow rootEntry in new OleDbEnumerator().GetElements().Rows)
            {
                // Column 3 is compared with 1 to keep only the wanted enumerator rows; the cast
                // throws if the column is not an int.
                if ((int)rootEntry[3] == 1)
                {
                    string invariantName = $"{rootEntry[0]}";
                    string dispName = ((string)rootEntry[2]).Replace(" OLE DB Provider for", "");

                    // we should denote this as an OLE DB provider, yet:
                    // MS explicitly tells not to use the WHOLE OLE DB stuff for ODBC connections -> these all have to be used via ODBC (from .NET view at least)
                    // hardly anyone implements an own factory for a database connection, the common way is to use a custom OLE DB provider with MSADO
                    // we don't have to do ODBC via MSADO, but we can offer ODBC in other tasks, e.g. SqlFromExcelTask

                    if (!IsBlacklisted(dispName) && !IgnoreOldProvider(dispName, new[] { "Oracle" }, results))
                    {
                        if (!dispName.Contains("OLE"))     // MSADO (OLE DB stuff for .NET) is the only implementation of OLE DB, show so that the user isn't too confused
                            dispName += " (OLE)";
                        dispName = TranslateForUser(dispName);
                        ProviderInfo info = new ProviderInfo { IsOleDb = true, DisplayName = dispName, InvariantName = invariantName };
                        results.Add(info);
                    }
                }
            }

            return results;
        }

        private static string TranslateForUser(string displayName)
        {
            // Exact, case-sensitive match on the name after suffix removal; names with no entry
            // pass through unchanged.
            return mTranslations.FirstOrDefault(somePair => somePair?.nonOleDisplayName == displayName)?.userDisplayName ?? displayName;
        }

        /// <summary>
        /// hides some providers which cannot be used reasonably or may be symlinks to other, specific providers (when there's already data in the list)
        /// </summary>
        private static bool IsBlacklisted(string dispName)
        {
            return new[] { "MSDataShape", "Microsoft Search", "Microsoft ODBC Drivers", "OLE DB Provider for Microsoft Directory Services" }.Contains(dispName);
        }

        private static bool IgnoreOldProvider(string newName, string[] partsToCheck, List<ProviderInfo> previousResults)
        {
            // Returns the first fragment contained in the new name, or null when none matches,
            // which keeps the provider.
            var crucialPart = partsToCheck.FirstOrDefault(newName.Contains);
            return crucialPart != null && previousResults.Any(someProv => someProv.DisplayName.Contains(crucialPart));
        }
    }

    /// <summary>
    /// use this attribute in case you have a special database task
    /// </summary>
    public class DBCategoryAttribute : TaskCategoryAttribute
    {
        public DBCategoryAttribute() : base(TaskCategory.SpecialTasksCategory)
        { }
    }

    /// <summary>
    /// base class for database related tasks, because the awful MS <see cref="System.Data.OleDb.OleDbConnection"/> class is designed with obsolete OLE DB standard,
    /// with the maximum of useless generalizations and with absolutely no regards to .NET naming or design conventions
    /// </summary>
    [DBCategory]
    public abstract class DBTaskBase : ITask, IReactOnCultureChanges, ITraceLogger
    {
        public class FactoryNotAvailableException : Exception
        {
            public FactoryNotAvailableException(string provName, Exception reason) : base(
                string.Format(LocalizeAdvancedToolkit.FactoryNotAvailableException_FactoryNotAvailableException_Could_not_create_a_database_connection_for___0__, provName),
                reason)
            {
            }
        }

        public const string OleDbInvariantName = "System.Data.OleDb";
        public const string SQLiteInvariantName = "System.Data.SQLite";

        /// <summary>
        /// Registers SQLite in the provider table once per process, before any lookup by
        /// DbProviderFactories, unless the configuration already registers it.
        /// </summary>
        static DBTaskBase()     // add another missing entry in machine.config file
        {
            var machineConf = (DataSet)ConfigurationManager.GetSection("system.data");
            if (!machineConf.Tables[0].Rows.Cast<DataRow>().Any(someRow => $"{someRow[2]}" == SQLiteInvariantName))
                machineConf.Tables[0].Rows.Add(new object[]{ "SQLite", "SQLlite database", SQLiteInvariantName, typeof(SQLiteFactory).AssemblyQualifiedName });
        }


        [DBProvider]
        public string Provider { get; set; }

        [CredentialStorageCandidate]
        public string Connection { get; set; } = "DataSource=YourDataSourceHere";

        public virtual void PreValidate() {}

        public virtual void PostValidate()
        {
            // Stale entries are dropped first so a connection tested more than a minute ago is
            // tested again.
            PurgeOldConnIDs();

            // The key combines provider and connection string, so changing either forces a new
            // test.
            if (!mCheckedConnections.ContainsKey(GetConnId()))
            {
                try
                {
                    // Opening is the test; the connection is closed right away and OpenConnection
                    // records it as checked.
                    OpenConnection().Close();
                }
                catch (Exception exc)
                {
                    throw new InvalidOperationException(LocalizeAdvancedToolkit.DBTaskBase_PostValidate_Unable_to_connect_to_database, exc);
                }
            }
        }

        private static void PurgeOldConnIDs()
        {
            // to stay in line with the idea that a db connection test should be repeated if you wait long enough, we let old connections become stale after a while (and let gc delete them)
            var oldConnIDs = mCheckedConnections.Where(someConnInfo => someConnInfo.Value.Elapsed > TimeSpan.FromMinutes(1))
                                                .ToArray();
            foreach (var someKvp in oldConnIDs)
                mCheckedConnections.Remove(someKvp.Key);
        }



        public event EventHandler<TraceWriteEventArgs> TraceWrite;

        private void Trace(string txt)
        {
            TraceWrite?.Invoke(this, new TraceWriteEventArgs(txt));
        }

        private static string HideSecrets(string connString)
        {
            return connString == null ? null : Regex.Replace(connString, @"((?:password|pwd)\s*=\s*)[^;]*", "$1***", RegexOptions.IgnoreCase);
        }


        // we can't allow the classes derived from this one to each open the connection and to take care for disposal and such, because the driver behind a DBProviderFactory 
        // doesn't have to be a .NET driver
        protected DbConnection OpenConnection()
        {
            // An OLE DB entry found in the list maps to the OLE DB factory, with the real provider
            // written into the connection string; an unknown name is passed to GetFactory as an
            // invariant name.
            var (provInvariantName, provInfo) = GetProviderInfo();
            DbConnection connection;
            try
            {
                connection = DbProviderFactories.GetFactory(provInvariantName).CreateConnection();
                if (connection == null)
                    throw new InvalidOperationException(string.Format(LocalizeAdvancedToolkit.DBTaskBase_PostValidate_Cannot_create_a_connection_using_provider__0_, this.Provider));
            }
            catch (Exception exc)
            {
                throw new FactoryNotAvailableException(provInvariantName, exc);
            }

            try
            {
                connection.ConnectionString = AmendConnectionString(provInfo);
                // Passwords are masked before tracing; e.g. "Pwd=abc;Server=x" becomes
                // "Pwd=***;Server=x".
                Trace("Connection string is '" + HideSecrets(connection.ConnectionString));
                connection.Open();
            }
            catch (OdbcException exc)
            {
                connection.Dispose();
                // Driver manager errors mean the ODBC driver itself is unavailable and are
                // reported like a missing factory; other ODBC errors are rethrown with their
                // original stack trace.
                if (exc.Message.Contains("[ODBC Driver Manager]"))
                    throw new FactoryNotAvailableException(provInvariantName, exc);
                else
                    ExceptionDispatchInfo.Capture(exc).Throw();
            }
            catch
            {
                connection.Dispose();
                throw;
            }

            // Recorded only after a successful Open, so failures are retried at the next
            // validation.
            mCheckedConnections[GetConnId()] = Stopwatch.StartNew();

            return connection;
        }

        private string GetConnId()
        {
            return this.Provider + "/" + this.Connection;
        }

        /// <summary>
        /// Shared by all DB tasks and not locked, so access is expected from one thread.
        /// </summary>
        private static readonly Dictionary<string, Stopwatch> mCheckedConnections = new Dictionary<string, Stopwatch>();

        private string AmendConnectionString(DBProviderAttribute.ProviderInfo provInfo)
        {
            if (provInfo != null && provInfo.IsOleDb)
            {
                // this may fix some database connections not working with the internal OLE DB implementation by explicitly declaring the provider in the connection string
                var builder = new OleDbConnectionStringBuilder(this.Connection);
                // A provider given explicitly in the connection string is kept.
                if (string.IsNullOrEmpty(builder.Provider))
                    builder.Provider = provInfo.InvariantName;
                return builder.ToString();
            }
            else
                return this.Connection;
        }

        private (string provInvariantName, DBProviderAttribute.ProviderInfo provInfo) GetProviderInfo()
        {
            var compatibleProv = FindProvider();
            if (compatibleProv != null)
                return (compatibleProv.IsOleDb ? OleDbInvariantName : compatibleProv.InvariantName, compatibleProv);
            else
                return (this.Provider, null);
        }

        private DBProviderAttribute.ProviderInfo FindProvider()
        {
            // Matches the configured provider against display names, ignoring case; a null
            // Provider never matches.
            return DBProviderAttribute.GetProviders().FirstOrDefault(someProv => someProv.DisplayName.ToLowerInvariant() == this.Provider?.ToLowerInvariant());
        }

        protected DbCommand PrepareCommand(string statement, SQLParamList sqlPars)
        {
            // Sets the invariant culture on the calling thread and leaves it set, so values are
            // formatted independently of the user's locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            // The open connection belongs to the returned command; the caller must dispose of it
            // through command.Connection.
            DbConnection connection = OpenConnection();

            DbCommand command = connection.CreateCommand();
            command.CommandText = statement;

            var collection = command.Parameters;
            foreach (var someParam in sqlPars.GetData())
            {
                var param = command.CreateParameter();
                // Each user-defined name is bound as "@name"; e.g. entry ("Id", 5) becomes
                // parameter "@Id" with value 5.
                param.ParameterName = "@" + someParam.Item1;
                param.Value = someParam.Item2;
                collection.Add(param);
            }

            return command;
        }


        public void UICultureChanged(CultureInfo newCulture)
        {
            LocalizeAdvancedToolkit.Culture = newCulture;
        }


        public abstract string GetTaskAction();

        public abstract void Execute();
    }

}
