/*
 * Checks the device tasks against a simulated PAL3 with a single module, Wash1. Each tray check
 * gets its own resource manager with Tray1 occupied. The squeeze tests build a job and set
 * CurrentTask and JobInspector by hand, as the host would before PreValidate.
 */
using System;
using Ctc.Palplus.Integration.Driver.Entities;
using JaldaVo.Chronos.Plugin;
using JaldaVo.Chronos.Plugin.AdvancedToolkit;
using JaldaVo.PAL3;
using Xunit;

namespace AdvancedToolkit.Tests
{
	public class DeviceTaskTests
	{
		/// <summary>
		/// Wash1 is at 0.1 m, 25 cm and 3 mm, which the position task reads as 100, 250 and 3 mm.
		/// </summary>
		readonly SimulatedPAL3 mPal3 = new SimulatedPAL3(
			new Module( "Wash1", new EuclideanVector( new Quantity( 0.1, "m" ), new Quantity( 25, "cm" ), new Quantity( 3, "mm" ) ) ) );

		CheckTrayOccupancy NewTrayCheck( string trayName, Func<string, bool> jitChecker )
		{
			var resources = new ResourceManager();
			// Tray1 has an occupied position, so it is not free. Tray2 is unknown to the manager,
			// so it counts as free.
			resources.Occupy( "Tray1", 3 );
			var task = new CheckTrayOccupancy { TrayName = trayName, ResourceManager = resources, JitChecker = jitChecker };
			task.SetDevice( mPal3 );
			return task;
		}

		[Theory]
		[InlineData( "Tray1", false, "not empty" )]
		[InlineData( "Tray2", true, "empty" )]
		public void CheckTrayOccupancy_IsNotYetClearAfterValidation_ThenTellsTheOccupancy( string trayName, bool isEmpty, string shows )
		{
			var task = NewTrayCheck( trayName, someName => false );
			task.PostValidate();
			// Between PostValidate and Execute the occupancy is not yet known, so the action says
			// "not yet clear".
			Assert.Equal( $"Check the position occupancy for '{trayName}' shows: not yet clear", task.GetTaskAction() );

			task.Execute();
			Assert.Equal( isEmpty, task.IsEmpty );
			Assert.Equal( $"Check the position occupancy for '{trayName}' shows: {shows}", task.GetTaskAction() );
		}

		[Fact]
		public void CheckTrayOccupancy_NeedsATrayName_UnlessItIsJitLinked()
		{
			Assert.Throws<ArgumentException>( () => NewTrayCheck( null, someName => false ).PostValidate() );
			// The checker is asked about "Plugin.TrayName". Answering true for it lets a null
			// TrayName pass validation.
			NewTrayCheck( null, someName => someName == "Plugin.TrayName" ).PostValidate();
		}

		[Fact]
		public void GetObjectPosition_ReadsThePositionInMillimetres()
		{
			var task = new GetObjectPosition { Object = "Wash1" };
			task.SetDevice( mPal3 );
			task.Execute();

			Assert.Equal( (100.0, 250.0, 3.0), (task.Xmm, task.Ymm, task.Zmm) );
			Assert.Equal( "Get the position of object Wash1", task.GetTaskAction() );
		}

		[Fact]
		public void PreserveSession_PAL3_KeepsTheSession_AndNeedsAPAL3()
		{
			var task = new PreserveSession_PAL3();
			var exc = Assert.Throws<InvalidOperationException>( () => task.PostValidate() );
			Assert.Equal( "Need a PAL3 autosampler", exc.Message );

			task.SetDevice( mPal3 );
			task.PostValidate();
			// PostValidate alone sets KeepSession on the device.
			Assert.True( mPal3.KeepSession );
			Assert.Equal( "Preserving PAL3 session", task.GetTaskAction() );
		}

		/// <summary>
		/// PlainTask is not an ITask, so its TaskInfo.PluginTask is null. It is run through its
		/// public Execute, and Runs counts the calls.
		/// </summary>
		public class PlainTask
		{
			public int Runs;
			public void Execute() => Runs++;
			public override string ToString() => "plain";
		}

		[Fact]
		public void SqueezeAuxiliaryTasks_DisablesTheFollowingTasks_AndRunsThem()
		{
			var squeeze = new SqueezeAuxiliaryTasks();
			var preserve = new PreserveSession_PAL3();
			preserve.SetDevice( mPal3 );
			var plain = new PlainTask();
			var job = new Job( squeeze, preserve, plain, new PlainTask() );
			// CurrentTask points at the squeeze task itself, so it knows where its following tasks
			// start.
			job.CurrentTask = job.JobsTasks[ 0 ];
			squeeze.JobInspector = job;
			squeeze.PreValidate();

			// With the default count, the next two tasks (indices 1 and 2) are disabled and index
			// 3 stays enabled.
			Assert.Equal( new[] { true, false, false, true }, Array.ConvertAll( new[] { 0, 1, 2, 3 }, someIndex => job.JobsTasks[ someIndex ].Enabled ) );
			squeeze.Execute();
			Assert.True( mPal3.KeepSession );
			Assert.Equal( 1, plain.Runs );
			// The action text joins the followers' ToString values with ", ".
			Assert.Equal( $"Squeezing tasks {preserve}, plain together.", squeeze.GetTaskAction() );
		}

		[Fact]
		public void SqueezeAuxiliaryTasks_WithFewerTasksThanTheNumber_SqueezesWhatThereIs()
		{
			// Asks for three followers when only one exists. The squeeze takes what there is and
			// runs it once.
			var squeeze = new SqueezeAuxiliaryTasks { NumberOfFollowingTasks = 3 };
			var plain = new PlainTask();
			var job = new Job( squeeze, plain );
			job.CurrentTask = job.JobsTasks[ 0 ];
			squeeze.JobInspector = job;
			squeeze.PreValidate();
			squeeze.Execute();

			Assert.Equal( 1, plain.Runs );
		}
	}
}
