/*
 * Keeps a PAL3 autosampler session open by setting KeepSession both at post-validation and again
 * at execution. SetDevice must supply an IPAL3Services device before PostValidate, which otherwise
 * throws.
 */
using JaldaVo.PAL3;

namespace JaldaVo.Chronos.Plugin.AdvancedToolkit
{
	[TaskCategory( TaskCategory.Technical )]
	public class PreserveSession_PAL3 : ITaskForDevice
	{
		IPAL3Services mPal3;

		public void PreValidate() { }

		public void PostValidate()
		{
			if (mPal3 == null)
				throw new System.InvalidOperationException( LocalizeAdvancedToolkit.PreserveSession_PAL3_PostValidate_Need_a_PAL3_autosampler );
			mPal3.KeepSession = true;
		}

		public void Execute()
		{
			mPal3.KeepSession = true;
		}

		public string GetTaskAction()
		{
			return LocalizeAdvancedToolkit.PreserveSession_PAL3_GetTaskAction_Preserving_PAL3_session;
		}

		[DevicesLimited( typeof( IPAL3Services ) )]
		public void SetDevice( IDevice yourDevice )
		{
			// A device that is not IPAL3Services leaves the field null, which PostValidate
			// reports.
			mPal3 = yourDevice as IPAL3Services;
		}
	}
}
