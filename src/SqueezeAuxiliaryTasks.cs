/*
 * Takes over the next few tasks of the job, two by default. The first PreValidate disables them
 * and remembers them, and Execute then runs each one itself in order, logging each run through
 * TraceWrite. A plugin task is run through its Execute; any other task has its public Execute
 * method called by reflection.
 */
using System;
using System.Linq;
using System.Reflection;

namespace JaldaVo.Chronos.Plugin.AdvancedToolkit
{
	public class SqueezeAuxiliaryTasks : ITask, INeedToInspectOtherTasks, ITraceLogger
	{
		public IInspectJob JobInspector { private get; set; }

		public uint NumberOfFollowingTasks { get; set; } = 2;

		string mSqueezedTasksDesc;
		ITaskInfo[] mToSqueeze;

		public void PreValidate()
		{
			if( mToSqueeze != null ) // Once stopped, always stopped.
				return;

			// Skips the tasks up to and including this one; if fewer than NumberOfFollowingTasks
			// remain, Take returns just those.
			ITaskInfo[] sameLevelTasks = JobInspector.JobsTasks.Skip(JobInspector.CurrentTask.TaskIndex + 1).ToArray();
			mToSqueeze = sameLevelTasks.Take( (int)NumberOfFollowingTasks ).ToArray();
			mSqueezedTasksDesc = String.Join( ", ", mToSqueeze.Select( someTask => someTask.Task.ToString() ) );
			foreach ( var someTask in mToSqueeze )
				someTask.Enabled = false;
		}

		public void PostValidate() { }

		public void Execute()
		{
			foreach ( var someTask in mToSqueeze )
			{
				TraceWrite?.Invoke( this, new TraceWriteEventArgs( $"Running squeezed task {someTask.Task}" ) );
				// Run in job order, one after another, inside this task's own Execute.
				GetExecuteFor( someTask )();
			}
		}

		Action GetExecuteFor( ITaskInfo someTask )
		{
			var pluginTask = someTask.PluginTask;
			if ( pluginTask == null )
			{
				// This path is taken when the task info has no plugin task; the method is looked
				// up by name and invoked with no arguments.
				var execMethod = someTask.Task.GetType().GetMethod( "Execute" );
				return () => execMethod.Invoke( someTask.Task, null );
			}

			return pluginTask.Execute;
		}

		public string GetTaskAction() => $"Squeezing tasks {mSqueezedTasksDesc} together.";

		public event EventHandler<TraceWriteEventArgs> TraceWrite;
	}
}
