// Stand-in for the PAL3 autosampler's device layer and driver, which are not to be had here: a plain simulated
// device that holds named modules at fixed positions and answers the activities the plug-in runs on it.
// No real device or driver is rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using Ctc.Palplus.Integration.Driver.Activities;
using Ctc.Palplus.Integration.Driver.Entities;
using JaldaVo.Chronos.Plugin;

namespace Ctc.Palplus.Integration.Driver.Entities
{
	/// <summary>
	/// A length in metres, centimetres or millimetres.
	/// </summary>
	public class Quantity
	{
		static readonly Dictionary<string, double> mMetresPerUnit = new Dictionary<string, double> { { "m", 1 }, { "cm", 0.01 }, { "mm", 0.001 } };

		public Quantity( double value, string unit )
		{
			if( !mMetresPerUnit.ContainsKey( unit ) )
				throw new ArgumentException( $"Unknown unit '{unit}'" );
			Value = value;
			Unit = unit;
		}

		public double Value { get; }
		public string Unit { get; }

		public Quantity ConvertTo( string unit ) => new Quantity( Value * mMetresPerUnit[ Unit ] / mMetresPerUnit[ unit ], unit );

		public static explicit operator double( Quantity quantity ) => quantity.Value;
	}

	public class EuclideanVector
	{
		public EuclideanVector( Quantity x, Quantity y, Quantity z )
		{
			QuantityX = x;
			QuantityY = y;
			QuantityZ = z;
		}

		public Quantity QuantityX { get; }
		public Quantity QuantityY { get; }
		public Quantity QuantityZ { get; }
	}

	/// <summary>
	/// A configured module of the autosampler, such as a tray holder or a wash station.
	/// </summary>
	public class Module
	{
		public Module( string name, EuclideanVector position )
		{
			Name = name;
			Position = position;
		}

		public string Name { get; }
		public EuclideanVector Position { get; }
	}

	public class Session { }
}

namespace Ctc.Palplus.Integration.Driver.Activities
{
	public abstract class Activity
	{
		protected Activity( Session session ) { Session = session; }

		public Session Session { get; }
	}

	public class ActivityResult
	{
		public ActivityResult( object returnValue ) { ReturnValue = returnValue; }

		public object ReturnValue { get; }
	}

	public class GetObjectPosition : Activity
	{
		public GetObjectPosition( Session session ) : base( session ) { }

		public Module Target { get; set; }
	}
}

namespace JaldaVo.PAL3
{
	public interface IPAL3Services : IDevice
	{
		bool KeepSession { get; set; }
		ConfigService ConfigService { get; }
		Session Session { get; }
		ActivityResult ExecuteActivity( Activity activity );
	}

	public class ConfigService
	{
		readonly Module[] mModules;

		public ConfigService( params Module[] modules ) { mModules = modules; }

		public Module GetModuleByName( string name ) =>
			mModules.FirstOrDefault( someModule => someModule.Name == name ) ?? throw new ArgumentException( $"No module named '{name}'" );
	}

	/// <summary>
	/// A simulated PAL3 autosampler holding the given modules.
	/// </summary>
	public class SimulatedPAL3 : IPAL3Services
	{
		public SimulatedPAL3( params Module[] modules ) { ConfigService = new ConfigService( modules ); }

		public bool KeepSession { get; set; }
		public ConfigService ConfigService { get; }
		public Session Session { get; } = new Session();

		public ActivityResult ExecuteActivity( Activity activity )
		{
			if( activity is GetObjectPosition getPosition )
				return new ActivityResult( getPosition.Target.Position );
			throw new NotSupportedException( $"The simulated PAL3 cannot run {activity.GetType().Name}" );
		}
	}
}
