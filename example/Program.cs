// Plays the host program's part, and no more: builds one job of the plug-in's tasks, hands each task what the host
// hands, validates and runs the job as the host does, and prints each task's action text with its results.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Ctc.Palplus.Integration.Driver.Entities;
using JaldaVo.Chronos.Plugin;
using JaldaVo.Chronos.Plugin.AdvancedToolkit;
using JaldaVo.PAL3;

namespace Example
{
	static class Program
	{
		/// <summary>
		/// Every database task below shares this provider and one connection, so they all work on
		/// the same file.
		/// </summary>
		const string Provider = "Mono Sqlite Provider";

		static void Main()
		{
			// GetTempFileName creates an empty file. SQLite opens it as an empty database, and the
			// first task creates the table in it.
			var dbFile = Path.GetTempFileName();
			var connection = "Data Source=" + dbFile;

			var create = new WriteToDatabase { Provider = Provider, Connection = connection, SqlStatement = "CREATE TABLE samples (vial INTEGER, name TEXT, area REAL)" };
			var insert = new WriteToDatabase { Provider = Provider, Connection = connection, SqlStatement = "INSERT INTO samples VALUES (@vial1, @name1, @area1), (@vial2, @name2, @area2), (@vial3, @name3, @area3)" };
			// Naming the parameters creates them as dynamic properties, so this must come before
			// SetProperties, which finds them by name.
			insert.SqlParams.SqlParameters = "vial1 name1 area1, vial2 name2 area2, vial3 name3 area3";
			SetProperties( insert.SqlParams, ("vial1", 1), ("name1", "Blank"), ("area1", 12.5), ("vial2", 2), ("name2", "Standard"), ("area2", 1520.75), ("vial3", 3), ("name3", "Sample A"), ("area3", 2048.0) );
			var read = new ReadFromDatabase { Provider = Provider, Connection = connection, SqlStatement = "SELECT vial, name, area FROM samples WHERE area > @minArea ORDER BY vial", DumpResultsToFile = Path.ChangeExtension( dbFile, ".xlsx" ) };
			read.SqlParams.SqlParameters = "minArea";
			// A minimum of 1000 returns vials 2 and 3 (areas 1520.75 and 2048) and leaves out the
			// blank at 12.5.
			SetProperties( read.SqlParams, ("minArea", 1000) );
			var pinboard = new Pinboard { Properties = "Operator, Batch" };
			SetProperties( pinboard, ("Operator", "Ada"), ("Batch", 42) );
			var trayCheck = new CheckTrayOccupancy { TrayName = "Tray1" };
			// Squeezes the two tasks after it, position and preserve. They print as squeezed and
			// run inside the squeeze's Execute.
			var squeeze = new SqueezeAuxiliaryTasks { NumberOfFollowingTasks = 2 };
			var position = new GetObjectPosition { Object = "Wash1" };
			var preserve = new PreserveSession_PAL3();

			// The position task reports these in millimetres as about 250.5, 120 and 87.5.
			var pal3 = new SimulatedPAL3( new Module( "Wash1", new EuclideanVector( new Quantity( 0.2505, "m" ), new Quantity( 12, "cm" ), new Quantity( 87.5, "mm" ) ) ) );
			var resources = new ResourceManager();
			// An occupied position makes Tray1 not free, so the tray check ends with IsEmpty
			// false.
			resources.Occupy( "Tray1", 5 );
			var job = new Job( create, insert, read, pinboard, trayCheck, squeeze, position, preserve );

			foreach( var someTask in job.JobsTasks.Select( someInfo => someInfo.Task ) )
			{
				( someTask as ITaskForDevice )?.SetDevice( pal3 );
				if( someTask is IUseResources usesResources )
					usesResources.ResourceManager = resources;
				// Answering false for every property means nothing is linked at run time, so a
				// required value such as TrayName must be set.
				if( someTask is IJitLinkAware jitLinkAware )
					jitLinkAware.JitChecker = somePropertyName => false;
				if( someTask is INeedToInspectOtherTasks inspector )
					inspector.JobInspector = job;
				if( someTask is ITraceLogger logger )
					logger.TraceWrite += ( sender, args ) => Console.WriteLine( $"  [{sender.GetType().Name}] {args.Text}" );
			}

			Console.WriteLine( "Validating the job" );
			// PreValidate runs over the whole job first, because the squeeze task disables its
			// followers there and later passes skip them.
			ForEachEnabled( job, someTask => someTask.PreValidate() );
			ForEachEnabled( job, someTask => someTask.PostValidate() );
			Console.WriteLine( "Running the job" );
			ForEachEnabled( job, someTask => someTask.Execute() );

			foreach( var someInfo in job.JobsTasks )
			{
				Console.WriteLine();
				// TaskIndex counts from 0, so the squeeze task at index 5 prints as 6.
				Console.WriteLine( $"{someInfo.TaskIndex + 1}. {someInfo.Task.GetType().Name}{( someInfo.Enabled ? "" : " (squeezed)" )}: {someInfo.PluginTask.GetTaskAction()}" );
				switch( someInfo.Task )
				{
					case WriteToDatabase writer: PrintProperties( writer, "AffectedRows" ); break;
					case ReadFromDatabase reader:
						PrintProperties( reader.Results );
						Console.WriteLine( $"    results written to {reader.DumpResultsToFile}" );
						break;
					case Pinboard board: PrintProperties( board, "Operator", "Batch" ); break;
					case CheckTrayOccupancy check: PrintProperties( check, "IsEmpty" ); break;
					case GetObjectPosition getPosition: PrintProperties( getPosition, "Xmm", "Ymm", "Zmm" ); break;
					// KeepSession lives on the device, not the task.
					case PreserveSession_PAL3 _: PrintProperties( pal3, "KeepSession" ); break;
				}
			}
		}

		/// <summary>
		/// Sets properties as the host's property grid does, dynamic ones included.
		/// </summary>
		static void SetProperties( object component, params (string Name, object Value)[] values )
		{
			// The indexer yields null for an undeclared name, and SetValue then throws.
			foreach( var someValue in values )
				TypeDescriptor.GetProperties( component )[ someValue.Name ].SetValue( component, someValue.Value );
		}

		/// <summary>
		/// Prints the named properties, or all of them, as the host's property grid reads them.
		/// </summary>
		static void PrintProperties( object component, params string[] names )
		{
			foreach( PropertyDescriptor someProp in TypeDescriptor.GetProperties( component ) )
				if( names.Length == 0 || names.Contains( someProp.Name ) )
					Console.WriteLine( $"    {someProp.Name} = {someProp.GetValue( component )}" );
		}

		static void ForEachEnabled( Job job, Action<ITask> action )
		{
			// Enabled is read as the loop goes, so a task disabled earlier in the same pass is
			// already skipped.
			foreach( var someInfo in job.JobsTasks.Where( someInfo => someInfo.Enabled ) )
			{
				// Set before each call so the task can find its own place in the job.
				job.CurrentTask = someInfo;
				action( someInfo.PluginTask );
			}
		}
	}
}
