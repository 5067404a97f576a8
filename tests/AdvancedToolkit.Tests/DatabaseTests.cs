/*
 * Runs the database tasks against a throwaway SQLite file. xUnit builds a new instance for each
 * test, so each test gets its own temp file, which Dispose deletes. Parallel test runs are turned
 * off for the whole assembly, so tests run one after another. The helpers set and read dynamic
 * parameters and results through TypeDescriptor, as the host's property grid does, because those
 * properties exist only at run time.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using JaldaVo.Chronos.Plugin.AdvancedToolkit;
using JaldaVo.Chronos.Plugin.AdvancedToolkit.Database;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace AdvancedToolkit.Tests
{
	public class DatabaseTests : IDisposable
	{
		readonly string mDbFile = Path.GetTempFileName();

		public void Dispose() => File.Delete( mDbFile );

		T NewTask<T>( string statement ) where T : DBTaskBase, new()
		{
			var task = new T { Provider = "Mono Sqlite Provider", Connection = "Data Source=" + mDbFile };
			// SqlStatement is set through reflection on T, so one helper serves each task type
			// that declares it. For a type without it, GetProperty returns null and this line
			// throws.
			typeof( T ).GetProperty( "SqlStatement" ).SetValue( task, statement );
			return task;
		}

		/// <summary>
		/// The named property exists only after SqlParameters lists the name. Otherwise the indexer
		/// yields null and SetValue throws.
		/// </summary>
		static void SetParam( SQLParamList sqlParams, string name, object value ) =>
			TypeDescriptor.GetProperties( sqlParams )[ name ].SetValue( sqlParams, value );

		static object Result( ReadFromDatabase task, string name ) =>
			TypeDescriptor.GetProperties( task.Results )[ name ].GetValue( task.Results );

		void FillSamples()
		{
			NewTask<WriteToDatabase>( "CREATE TABLE samples (name TEXT, area REAL)" ).Execute();
			// Gives three rows: A1 = 1.5, B2 = 2.25, C3 = 7. The read tests filter on these areas.
			NewTask<WriteToDatabase>( "INSERT INTO samples VALUES ('A1', 1.5), ('B2', 2.25), ('C3', 7)" ).Execute();
		}

		[Fact]
		public void WriteToDatabase_InsertsWithParameters_AndCountsAffectedRows()
		{
			NewTask<WriteToDatabase>( "CREATE TABLE samples (name TEXT, area REAL)" ).Execute();
			var insert = NewTask<WriteToDatabase>( "INSERT INTO samples VALUES (@name, @area)" );
			insert.SqlParams.SqlParameters = "name area";
			SetParam( insert.SqlParams, "name", "D4" );
			SetParam( insert.SqlParams, "area", 3.5 );
			insert.PostValidate();
			insert.Execute();

			Assert.Equal( 1, insert.AffectedRows );
			// The action text lists each parameter as name = value, joined by ", ", then
			// provider/connection, then the affected count.
			Assert.EndsWith( "with parameters name = D4, area = 3.5 on Mono Sqlite Provider/Data Source=" + mDbFile + ", affected row(s): 1", insert.GetTaskAction() );
		}

		[Fact]
		public void ReadFromDatabase_GivesRowsAsProperties_AndDumpsThemToXlsx()
		{
			FillSamples();
			var read = NewTask<ReadFromDatabase>( "SELECT name, area FROM samples WHERE area > @min ORDER BY name" );
			read.SqlParams.SqlParameters = "min";
			// A minimum of 2 drops A1 (1.5) and keeps B2 (2.25) and C3 (7), in that order by name.
			SetParam( read.SqlParams, "min", 2 );
			read.DumpResultsToFile = Path.ChangeExtension( mDbFile, ".xlsx" );
			read.PostValidate();
			read.Execute();

			Assert.Equal( 2u, read.ResultLines );
			// The first row's columns also show unsuffixed, so "name" repeats B2. Suffixes count
			// rows from 1, and values come back as text, e.g. 7 becomes "7".
			Assert.Equal( new object[] { "B2", "B2", "2.25", "C3", "7" },
				new[] { "name", "name_1", "area_1", "name_2", "area_2" }.Select( someName => Result( read, someName ) ) );
			Assert.EndsWith( Environment.NewLine + "Read 2 rows", read.GetTaskAction() );

			using( var book = new XLWorkbook( read.DumpResultsToFile ) )
			{
				// Row 1 holds column names and data starts on row 2. Names are stored as text and
				// areas as numbers.
				var sheet = book.Worksheet( "Query results" );
				Assert.Equal( "name", sheet.Cell( 1, 1 ).GetString() );
				Assert.Equal( "area", sheet.Cell( 1, 2 ).GetString() );
				Assert.Equal( XLDataType.Text, sheet.Cell( 2, 1 ).DataType );
				Assert.Equal( "C3", sheet.Cell( 3, 1 ).GetString() );
				Assert.Equal( XLDataType.Number, sheet.Cell( 3, 2 ).DataType );
				Assert.Equal( 7.0, sheet.Cell( 3, 2 ).GetDouble() );
			}
			// Dispose removes only the database file, so the dump is deleted here.
			File.Delete( read.DumpResultsToFile );
		}

		[Fact]
		public void ReadFromDatabase_QueryImmediately_RunsAtOnce_AndExecuteKeepsThoseRows()
		{
			FillSamples();
			var read = NewTask<ReadFromDatabase>( "SELECT name FROM samples WHERE area > 5" );
			// Setting QueryImmediately runs the query at once. Only C3 has an area above 5.
			read.QueryImmediately = true;
			Assert.Equal( 1u, read.ResultLines );

			NewTask<WriteToDatabase>( "INSERT INTO samples VALUES ('E5', 9)" ).Execute();
			read.Execute();

			// E5 (area 9) would now match, but Execute keeps the rows read earlier, so the count
			// stays 1.
			Assert.Equal( 1u, read.ResultLines );
			Assert.EndsWith( Environment.NewLine + "Results: name = C3", read.GetTaskAction() );
		}

		[Fact]
		public void ReadFromDatabase_ThroughIDBapi()
		{
			FillSamples();
			IDBapi api = new ReadFromDatabase();
			api.Provider = "Mono Sqlite Provider";
			api.Connection = "Data Source=" + mDbFile;
			api.SqlStatement = "SELECT name, area FROM samples WHERE name = @name";
			// Through IDBapi the parameter is set by name, without listing it in SqlParameters
			// first.
			api.SetParameter( "name", "A1" );
			( (ReadFromDatabase)api ).Execute();

			// Results holds one sequence of (column, text) pairs per row.
			Assert.Equal( new[] { ( "name", "A1" ), ( "area", "1.5" ) }, api.Results.Single() );
		}

		[Fact]
		public void PostValidate_ChecksTheConnection_AndTracesItWithoutPassword()
		{
			var good = NewTask<WriteToDatabase>( "" );
			good.Connection += ";Password=secret";
			string traced = null;
			good.TraceWrite += ( sender, args ) => traced = args.Text;
			// PostValidate may throw here, so the throw is caught. The test checks only the traced
			// connection text, which masks the password.
			try { good.PostValidate(); } catch( InvalidOperationException ) { }
			Assert.Contains( "Password=***", traced );
			Assert.DoesNotContain( "secret", traced );

			// Without a password, an empty statement validates.
			NewTask<WriteToDatabase>( "" ).PostValidate();

			var bad = NewTask<WriteToDatabase>( "" );
			bad.Provider = "No.Such.Provider";
			var exc = Assert.Throws<InvalidOperationException>( () => bad.PostValidate() );
			Assert.Equal( "Unable to connect to database.", exc.Message );
			// The inner exception names the provider that has no factory.
			Assert.IsType<DBTaskBase.FactoryNotAvailableException>( exc.InnerException );
			Assert.Equal( "Could not create a database connection for 'No.Such.Provider'", exc.InnerException.Message );
		}

		[Fact]
		public void ProviderList_NamesProvidersForTheUser_WithoutOleDbsOwnRow()
		{
			// Lists providers by display name and invariant name. The entry with OLE DB's own
			// invariant name is left out.
			var providers = DBProviderAttribute.GetProviders().ToList();

			Assert.Contains( providers, someProv => someProv.DisplayName == "Mono Sqlite Provider" );
			Assert.Contains( providers, someProv => someProv.DisplayName == "Microsoft SQL Server" && someProv.InvariantName == "System.Data.SqlClient" );
			Assert.DoesNotContain( providers, someProv => someProv.InvariantName == DBTaskBase.OleDbInvariantName );
		}
	}
}
