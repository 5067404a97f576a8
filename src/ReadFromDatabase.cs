/*
 * Runs an SQL query through DBTaskBase.PrepareCommand and stores each row as a list of column name
 * and invariant-formatted string pairs in the nested ResultSet. ResultSet exposes those pairs as
 * read-only dynamic properties and refreshes the type descriptors whenever it changes. After a
 * query, the results can be written to an xlsx file. Switching QueryImmediately on runs the query
 * once at that moment, and later Execute calls then return without querying.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.ComponentModel;

using JaldaVo.Chronos.Plugin.AdvancedToolkit.Database;

using Telerik.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx;
using Telerik.Documents.Spreadsheet.Model;

namespace JaldaVo.Chronos.Plugin.AdvancedToolkit
{
	public class ReadFromDatabase : DBTaskBase, IDBapi
	{
		/// <summary>
		/// While true, Execute returns at once and keeps the earlier results.
		/// </summary>
		bool mQueryImmediately;
		
		public ReaderSQLParamList SqlParams { get; }
		
		[SortPriority( 20 )]
		public string SqlStatement { get; set; }
		
		[SortPriority( 25 ) ]
		[InvisibleByDefault]
		public string DumpResultsToFile { get; set; }

		public void SetParameter( string name, string value ) => SqlParams.TheManager.SetParameter( name, value );
		public void SetParameter( string name, object value ) => SqlParams.TheManager.SetParameter( name, value );
		
		public void SetParameter< ParamType >( string name, ParamType value ) => SqlParams.TheManager.SetParameter( name, value );

		/// <summary>
		/// Copies the row references for rows 0 to ResultLines-1 into a new list; each row is the
		/// stored list itself, not a copy.
		/// </summary>
		IReadOnlyList<IReadOnlyList<(string Name, string Value)>> IDBapi.Results
		{
			get
			{
				var results = new List<IReadOnlyList<(string Name, string Value)>>();
				for (uint rowNo = 0; rowNo < ResultLines; rowNo++)
					results.Add( Results.GetRawData( (int)rowNo ) );

				return results;
			}
		}

		[SortPriority( 30 )]
		public ResultSet Results { get; }

		[DynamicPropertyMaster]
		[SortPriority( 2000)]
		public uint ResultLines => Results.GetResultCount();

		[SortPriority( 26 )]
		[InvisibleByDefault]
		public bool QueryImmediately
		{
			get => mQueryImmediately;
			set
			{
				// Execute runs before the flag is set, because Execute returns early once it is
				// true; switching it off only clears the flag.
				if(mQueryImmediately!=value) {
					if (value)
						Execute();
					mQueryImmediately = value;
				}
			}
		}

		public ReadFromDatabase()
		{
			Results = new ResultSet( this );
			SqlParams = new ReaderSQLParamList( this );
		}

		[SortPriority( 10 )]
		public class ReaderSQLParamList : SQLParamList
		{
			public ReaderSQLParamList( object container ) : base( container ) { }
		}

		public override void Execute()
		{
			// Results from the query that ran when QueryImmediately was switched on stay in place.
			if (mQueryImmediately) return;
			// Clearing comes first, so a query that throws leaves no results from an earlier run.
			Results.Clear();
			var cmd = PrepareCommand( SqlStatement, SqlParams );
			try {
				var reader = cmd.ExecuteReader();
				try {
					var allResult = new List<List<(string,string)>>();
					// With no rows an empty list is still added, which refreshes the properties
					// too.
					if (reader.HasRows) {
						// Read returns false if there is no more data - not relying on reader.RecordsAffected.
						while (reader.Read()) {
							var fieldCount = reader.FieldCount;
							var result = new List<(string, string)>();
							allResult.Add( result );
							for (int fieldNo = 0; fieldNo< fieldCount; fieldNo++)
								result.Add( (reader.GetName( fieldNo ),FormattableString.Invariant( $"{reader.GetValue( fieldNo )}" )) );
						}
					}
					Results.AddResults( allResult );
				}
				finally { reader.Close(); }
			}
			finally { cmd.Connection.Close(); }

			// Only reached after a successful query, since exceptions above propagate after the
			// finally blocks close the reader and the connection.
			if (!String.IsNullOrEmpty( DumpResultsToFile ))
				DumpResults();
		}

		public override string GetTaskAction()
		{
			var sb = new StringBuilder($"Execute command {SqlStatement} with parameters {SqlParams} on {Provider}/{Connection}");
			// For two or more rows only the count is shown; otherwise the single row's pairs are
			// listed, and nothing is added for zero rows.
			if(ResultLines>1)
			{
				sb.AppendLine();
				sb.Append($"Read {ResultLines} rows");
			}
			else
			{
				var firstRow = Results.GetRawData();
				if(firstRow!=null&&firstRow.Count>0)
				{
					sb.AppendLine();
					sb.Append("Results: ");
					sb.Append( String.Join( ", ", firstRow.Select( someData => someData.Name + " = " + someData.Value ) ) );
				}
			}

			return sb.ToString();
		}

		void DumpResults()
		{
			// Writes one sheet: a header row from the first result's column names, then one row
			// per result.
			var workbook = new Workbook();
			var sheet = workbook.Worksheets.Add();
			sheet.Name = "Query results";
			int currRow = 0;

			for ( uint rowNo = 0; rowNo< ResultLines; rowNo++ )
			{
				var row = Results.GetRawData( (int)rowNo );
				int? headerRow = null;
				// Only the first result adds a header, so with 3 results sheet row 0 holds the
				// names and rows 1 to 3 hold the data.
				if ( rowNo == 0 )
					headerRow = currRow++;

				int dataRow = currRow++;
				int column = 0; 
				foreach (var (name, value) in row)
				{
					if ( headerRow.HasValue )
						sheet.Cells[ headerRow.Value, column ].SetValueAsText( name );

					var aCell = sheet.Cells[ dataRow, column++ ];
					// Values that parse as numbers are stored as numbers and others as text;
					// NumberStyles.Any also accepts signs, thousands separators and currency
					// symbols.
					if ( Double.TryParse( value, NumberStyles.Any, CultureInfo.InvariantCulture, out double someDouble ) )
						aCell.SetValue( someDouble );
					else if ( value != null )
						aCell.SetValueAsText( value );
				}
			}

			// FileMode.Create replaces any existing file at that path.
			using ( var outputStream = new FileStream( DumpResultsToFile, FileMode.Create ) )
				new XlsxFormatProvider().Export( workbook, outputStream );
		}

		public class ResultSet : CustomTypeDescriptor
		{
			readonly object mContainer;
			readonly List<List<(string Name, string Value)>> mResults = new List<List<(string, string)>>();

			public ResultSet( object container )
			{
				mContainer = container;
			}

			public override PropertyDescriptorCollection GetProperties() =>
				new PropertyDescriptorCollection( GetPropertyList().ToArray() );

			IEnumerable<PropertyDescriptor> GetPropertyList()
			{
				// Before any query, a single placeholder property stands in for the real column
				// names.
				if( mResults.Count == 0 )
					yield return new ResultPropertyDescriptor( ("DummyResult", "Real results will be here at runtime, having the names of the selected database columns and can be accessed using jit: references."), this );
				else
				{
					uint resCounter = 0;
					foreach ( var someResult in mResults )
					{
						resCounter++;
						foreach ( var (someName, someValue) in someResult )
						{
							// First-row columns appear twice, plain and with _1, so a column Name
							// over two rows gives Name, Name_1 and Name_2.
							if ( resCounter == 1 )
								yield return new ResultPropertyDescriptor( (someName, someValue), this );
							var someResName = $"{someName}_{resCounter}";
							yield return new ResultPropertyDescriptor( (someResName, someValue), this );
						}
					}
				}
			}

			public void AddResults( List<List<(string Name, string Value)>> infos )
			{
				mResults.AddRange( infos );
				RefreshProps();
			}

			void RefreshProps()
			{
				TypeDescriptor.Refresh( this );
				// The container is refreshed as well, so that its cached properties are dropped
				// along with this object's.
				TypeDescriptor.Refresh( mContainer );
			}

			/// <summary>
			/// ElementAtOrDefault gives null for a row number outside the stored rows.
			/// </summary>
			public IReadOnlyList<(string Name, string Value)> GetRawData( int rowNo = 0 ) =>
				mResults.ElementAtOrDefault( rowNo );

			public void Clear()
			{
				mResults.Clear();
				RefreshProps();
			}

			public uint GetResultCount() => (uint)mResults.Count;

			/// <summary>
			/// Single throws when no column, or more than one column, in the row has that name.
			/// </summary>
			public string GetResult( string propName, int rowNo = 0 ) => GetRawData( rowNo ).Single( somePair => somePair.Name == propName ).Value;

			public class ResultPropertyDescriptor : PropertyDescriptor
			{
				readonly (string Name, string Value) mInfo;
				readonly ResultSet mParent;

				/// <summary>
				/// Sort priority 1000 places result properties after the task's own settings, whose
				/// priorities are 10 to 30.
				/// </summary>
				public ResultPropertyDescriptor( (string Name, string Value) info, ResultSet parent ) : base( info.Name, new[] { new SortPriorityAttribute( 1000 ) } )
				{
					mInfo = info;
					mParent = parent;
				}

				public override bool CanResetValue( object component ) => false;

				/// <summary>
				/// Returns the value captured at construction, whatever component is passed.
				/// </summary>
				public override object GetValue( object component ) => mInfo.Value;

				public override void ResetValue( object component ) { }

				/// <summary>
				/// Writes are ignored, matching IsReadOnly.
				/// </summary>
				public override void SetValue( object component, object value ) { }

				public override bool ShouldSerializeValue( object component ) => true;

				public override Type ComponentType => mParent.GetType();

				public override bool IsReadOnly => true;

				public override Type PropertyType => typeof( String );
			}
		}
	}
}
