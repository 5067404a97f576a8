/*
 * Declares database access: write-only provider, connection and SQL text, named parameter setters,
 * and query rows as name/value string pairs.
 */
using System.Collections.Generic;

namespace JaldaVo.Chronos.Plugin.AdvancedToolkit.Database
{
	public interface IDBapi
	{
		string Provider { set; }
		string Connection { set; }
		string SqlStatement { set; }

		void SetParameter( string name, string value );
		void SetParameter< ParType >( string name, ParType value );
		IReadOnlyList< IReadOnlyList< (string Name, string Value) > > Results { get; }
	}
}
