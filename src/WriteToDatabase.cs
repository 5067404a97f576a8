/*
 * Runs a non-query SQL command through DBTaskBase.PrepareCommand and keeps the number of affected
 * rows, which the task action text shows once a run has finished.
 */
using System.Data.Common;
using System.Text;

namespace JaldaVo.Chronos.Plugin.AdvancedToolkit
{
	public class WriteToDatabase : DBTaskBase
	{
		[DynamicPropertyMaster]
		public WriterSQLParamList SqlParams { get; }

		[SortPriority( 20 )]
		public string SqlStatement { get; set; }

		int? mAffectedRows;

		[SortPriority( 30 )]
		public int? AffectedRows => mAffectedRows;

		public WriteToDatabase()
		{
			SqlParams = new WriterSQLParamList( this );
		}

		[SortPriority( 10 )]
		public class WriterSQLParamList : SQLParamList
		{
			public WriterSQLParamList( object container ) : base( container ) { }
		}

		public override void Execute()
		{
			var cmd = PrepareCommand( SqlStatement, SqlParams );
			try {
				// If the command throws, the count from an earlier run stays; the connection is
				// closed either way.
				mAffectedRows = cmd.ExecuteNonQuery();
			}
			finally { cmd.Connection.Close(); }
		}

		public override string GetTaskAction()
		{
			var sb = new StringBuilder($"Execute command {SqlStatement} with parameters {SqlParams} on {Provider}/{Connection}");
			// Before the first successful run no count is appended.
			if(mAffectedRows.HasValue)
				sb.Append($", affected row(s): {mAffectedRows}");
			return sb.ToString();
		}
	}
}
