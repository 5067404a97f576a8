// Stand-in for System.Data's OleDbEnumerator, compiled into the plug-in off Windows only: Mono's one throws
// NotImplementedException. No OLE DB provider exists off Windows, so the root enumerator's table has no rows.
using System.Data;

namespace System.Data.OleDb
{
	public sealed class OleDbEnumerator
	{
		public DataTable GetElements()
		{
			var table = new DataTable( "OleDbEnumerator" );
			table.Columns.Add( "SOURCES_NAME", typeof( string ) );
			table.Columns.Add( "SOURCES_PARSENAME", typeof( string ) );
			table.Columns.Add( "SOURCES_DESCRIPTION", typeof( string ) );
			table.Columns.Add( "SOURCES_TYPE", typeof( int ) );
			table.Columns.Add( "SOURCES_ISPARENT", typeof( bool ) );
			table.Columns.Add( "SOURCES_CLSID", typeof( string ) );
			return table;
		}
	}
}
