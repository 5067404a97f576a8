// Stand-in for the commercial spreadsheet library (Telerik.Documents.Spreadsheet), which is not served here:
// the members the plug-in calls, handing on to ClosedXML, which writes the xlsx file.
// Rows and columns are 0-based here, 1-based in ClosedXML.
using System.IO;
using ClosedXML.Excel;
using Telerik.Documents.Spreadsheet.Model;

namespace Telerik.Documents.Spreadsheet.Model
{
	public class Workbook
	{
		public Workbook() { Worksheets = new WorksheetCollection( Book ); }

		internal XLWorkbook Book { get; } = new XLWorkbook();

		public WorksheetCollection Worksheets { get; }
	}

	public class WorksheetCollection
	{
		readonly XLWorkbook mBook;

		internal WorksheetCollection( XLWorkbook book ) { mBook = book; }

		public Worksheet Add() => new Worksheet( mBook.AddWorksheet( $"Sheet{mBook.Worksheets.Count + 1}" ) );
	}

	public class Worksheet
	{
		readonly IXLWorksheet mSheet;

		internal Worksheet( IXLWorksheet sheet )
		{
			mSheet = sheet;
			Cells = new Cells( sheet );
		}

		public string Name
		{
			get => mSheet.Name;
			set => mSheet.Name = value;
		}

		public Cells Cells { get; }
	}

	public class Cells
	{
		readonly IXLWorksheet mSheet;

		internal Cells( IXLWorksheet sheet ) { mSheet = sheet; }

		public CellSelection this[ int rowIndex, int columnIndex ] => new CellSelection( mSheet.Cell( rowIndex + 1, columnIndex + 1 ) );
	}

	public class CellSelection
	{
		readonly IXLCell mCell;

		internal CellSelection( IXLCell cell ) { mCell = cell; }

		public void SetValue( double value ) => mCell.SetValue( value );

		public void SetValueAsText( string text ) => mCell.SetValue( text ).SetDataType( XLDataType.Text );
	}
}

namespace Telerik.Documents.Spreadsheet.FormatProviders.OpenXml.Xlsx
{
	public class XlsxFormatProvider
	{
		public void Export( Workbook workbook, Stream output ) => workbook.Book.SaveAs( output );
	}
}
