// Stand-in for the host program's plug-in SDK (namespace JaldaVo.Chronos.Plugin), which is not to be had here:
// the interfaces and attributes that the plug-in's tasks use, and plain working versions of what the host hands
// to tasks (a job, its task infos and a resource manager). No part of the host itself is rebuilt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JaldaVo.Chronos.Plugin
{
	public interface ITask
	{
		void PreValidate();
		void PostValidate();
		void Execute();
		string GetTaskAction();
	}

	/// <summary>
	/// Marker of a device the host drives, such as an autosampler.
	/// </summary>
	public interface IDevice { }

	public interface ITaskForDevice : ITask
	{
		void SetDevice( IDevice yourDevice );
	}

	public interface IResourceManager
	{
		bool AreAllPositionsFree( string trayName, IDevice device );
	}

	public interface IUseResources
	{
		IResourceManager ResourceManager { set; }
	}

	/// <summary>
	/// The checker answers whether a property, named as the host names it, is linked to a value that is known only at run time.
	/// </summary>
	public interface IJitLinkAware
	{
		Func<string, bool> JitChecker { set; }
	}

	public interface ITaskInfo
	{
		int TaskIndex { get; }
		bool Enabled { get; set; }
		object Task { get; }
		ITask PluginTask { get; }
	}

	public interface IInspectJob
	{
		IReadOnlyList<ITaskInfo> JobsTasks { get; }
		ITaskInfo CurrentTask { get; }
	}

	public interface INeedToInspectOtherTasks
	{
		IInspectJob JobInspector { set; }
	}

	public class TraceWriteEventArgs : EventArgs
	{
		public TraceWriteEventArgs( string text ) { Text = text; }

		public string Text { get; }
	}

	public interface ITraceLogger
	{
		event EventHandler<TraceWriteEventArgs> TraceWrite;
	}

	public interface IReactOnCultureChanges
	{
		void UICultureChanged( CultureInfo newCulture );
	}

	public class SortPriorityAttribute : Attribute
	{
		public SortPriorityAttribute( int priority ) { Priority = priority; }

		public int Priority { get; }
	}

	public class InvisibleByDefaultAttribute : Attribute { }

	public class DynamicPropertyMasterAttribute : Attribute { }

	public class DevicesLimitedAttribute : Attribute
	{
		public DevicesLimitedAttribute( params Type[] deviceTypes ) { DeviceTypes = deviceTypes; }

		public Type[] DeviceTypes { get; }
	}

	public enum TaskCategory { SpecialTasksCategory, Technical }

	public class TaskCategoryAttribute : Attribute
	{
		public TaskCategoryAttribute( TaskCategory category ) { Category = category; }

		public TaskCategory Category { get; }
	}

	/// <summary>
	/// A task of a job, as the host holds it: a plug-in task, or any object with a public Execute method.
	/// </summary>
	public class TaskInfo : ITaskInfo
	{
		public TaskInfo( int taskIndex, object task )
		{
			TaskIndex = taskIndex;
			Task = task;
		}

		public int TaskIndex { get; }
		public bool Enabled { get; set; } = true;
		public object Task { get; }
		public ITask PluginTask => Task as ITask;
	}

	/// <summary>
	/// A job: its tasks in order, and the one the host is validating or running now.
	/// </summary>
	public class Job : IInspectJob
	{
		public Job( params object[] tasks )
		{
			JobsTasks = tasks.Select( ( someTask, index ) => (ITaskInfo)new TaskInfo( index, someTask ) ).ToList();
		}

		public IReadOnlyList<ITaskInfo> JobsTasks { get; }
		public ITaskInfo CurrentTask { get; set; }
	}

	/// <summary>
	/// Holds the occupied positions of each named tray.
	/// </summary>
	public class ResourceManager : IResourceManager
	{
		readonly Dictionary<string, HashSet<int>> mOccupied = new Dictionary<string, HashSet<int>>();

		public void Occupy( string trayName, int position )
		{
			if( !mOccupied.TryGetValue( trayName, out var positions ) )
				mOccupied[ trayName ] = positions = new HashSet<int>();
			positions.Add( position );
		}

		public bool AreAllPositionsFree( string trayName, IDevice device ) =>
			trayName == null || !mOccupied.ContainsKey( trayName );
	}
}

namespace JaldaVo.Chronos.Plugin.Security
{
	/// <summary>
	/// Marks a property whose value the host may keep in its credential storage.
	/// </summary>
	public class CredentialStorageCandidateAttribute : Attribute { }
}
