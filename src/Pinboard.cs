/*
 * A task whose Execute does nothing and that serves as a pinboard for values. It shows its
 * reflected properties plus the extra properties supplied by a ParamListManager, which holds 20
 * entries and whose configuration is read and written through the Properties string. GetProperties
 * rebuilds the combined list on each call, and GetPropertyOwner claims only descriptors from the
 * latest call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace JaldaVo.Chronos.Plugin.AdvancedToolkit
{
	public class Pinboard : CustomTypeDescriptor, ITask
	{
		readonly ParamListManager mParamManager;
		readonly List<PropertyDescriptor> mWithFakes = new List<PropertyDescriptor>();
		readonly List<PropertyDescriptor> mAllReflectedProps = new List<PropertyDescriptor>();

		public Pinboard()
		{
			// Passing true skips this class's own CustomTypeDescriptor overrides, so only the
			// declared properties are captured, not the combined list that GetProperties builds.
			mAllReflectedProps.AddRange( TypeDescriptor.GetProperties( this, true ).OfType<PropertyDescriptor>() );
			mParamManager = new ParamListManager( this, 20 );
		}

		public void PreValidate() { }
		public void PostValidate() { }

		public void Execute() { }

		public string GetTaskAction()
		{
			return LocalizeAdvancedToolkit.Pinboard_GetTaskAction_Just_a_placeholder_for_calculations_and_their_results;
		}

		[DynamicPropertyMaster]
		[SortPriority( 1 )]
		public string Properties
		{
			get { return mParamManager.Properties; }
			set { mParamManager.Properties = value; }
		}

		public override PropertyDescriptorCollection GetProperties()
		{
			// The list is rebuilt on every call so that it follows the current fake properties;
			// GetPropertyOwner compares against whatever this call produced.
			mWithFakes.Clear();
			mWithFakes.AddRange( mAllReflectedProps );
			mWithFakes.AddRange( mParamManager.GetFakeProperties() );

			return new PropertyDescriptorCollection( mWithFakes.ToArray() );
		}

		public override object GetPropertyOwner( PropertyDescriptor pd )
		{
			// A descriptor from an earlier call still counts if an equal one is in the current
			// list, because List.Contains uses Equals.
			if (mWithFakes.Contains( pd ) ) return this;
			return null;
		}
	}
}
