/*
 * Pinboard and the SQL parameter list turn a string of names into dynamic properties that
 * TypeDescriptor shows. These tests check how names are split, kept, typed and refused.
 */
using System;
using System.ComponentModel;
using System.Linq;
using JaldaVo.Chronos.Plugin.AdvancedToolkit;
using Xunit;

namespace AdvancedToolkit.Tests
{
	public class ParamListTests
	{
		[Fact]
		public void Pinboard_ShowsUserNamedProperties()
		{
			var pinboard = new Pinboard { Properties = "weight, volume" };
			var props = TypeDescriptor.GetProperties( pinboard );
			props[ "weight" ].SetValue( pinboard, 1.25 );

			Assert.Equal( 1.25, TypeDescriptor.GetProperties( pinboard )[ "weight" ].GetValue( pinboard ) );
			// After 1.25 is set, the property reports double as its type, while the unset "volume"
			// reads null.
			Assert.Equal( typeof( double ), TypeDescriptor.GetProperties( pinboard )[ "weight" ].PropertyType );
			Assert.Null( props[ "volume" ].GetValue( pinboard ) );
			Assert.Equal( "Just a placeholder for calculations and their results", pinboard.GetTaskAction() );
		}

		[Fact]
		public void SqlParameters_SplitOnSpacesCommasAndLineBreaks_AndKeepValuesOfKeptNames()
		{
			var sqlParams = new WriteToDatabase().SqlParams;
			sqlParams.SqlParameters = "a, b\r\nc  d";
			// Commas, spaces and line breaks all split names, and the list is written back joined
			// by ", ".
			Assert.Equal( "a, b, c, d", sqlParams.SqlParameters );
			// The real SqlParameters property comes first, then the names in the order given.
			Assert.Equal( new[] { "SqlParameters", "a", "b", "c", "d" }, TypeDescriptor.GetProperties( sqlParams ).Cast<PropertyDescriptor>().Select( someProp => someProp.Name ) );

			TypeDescriptor.GetProperties( sqlParams )[ "b" ].SetValue( sqlParams, "kept" );
			// Renaming keeps b's value, drops a, c and d, and adds e with null.
			sqlParams.SqlParameters = "b,e";

			Assert.Equal( new (string, object)[] { ( "b", "kept" ), ( "e", null ) }, sqlParams.GetData() );
		}

		[Fact]
		public void Names_MustBeUnique_AndNotThoseOfRealProperties()
		{
			var pinboard = new Pinboard();
			var duplicate = Assert.Throws<InvalidOperationException>( () => pinboard.Properties = "x y x" );
			Assert.Equal( "Property names must be unique.", duplicate.Message );

			var sqlParams = new WriteToDatabase().SqlParams;
			// A name taken by a real property is refused.
			var taken = Assert.Throws<InvalidOperationException>( () => sqlParams.SqlParameters = "id SqlParameters" );
			Assert.Equal( "Property name(s) 'SqlParameters' is/are already used and not allowed", taken.Message );
		}
	}
}
