/*
 * Checks whether every position of a named tray is free on the assigned device and exposes the
 * answer as IsEmpty. The host injects the device, resource manager and JIT checker through the
 * setters. PostValidate checks the inputs and takes a first reading, and Execute takes the final
 * one. mPreExecution decides whether GetTaskAction reports a pending or a final state.
 */
using System;

namespace JaldaVo.Chronos.Plugin.AdvancedToolkit
{
    public class CheckTrayOccupancy : ITaskForDevice, IUseResources, IJitLinkAware
    {
        private IDevice mDevice;
        private IResourceManager mResourceManager;
        private Func<string, bool> mJitChecker;

        public string TrayName { get; set; }
        public bool IsEmpty { get; private set; }

        public void PreValidate() { }

        public void PostValidate()
        {
            // Resets to the pending state, so the task list shows no result from an earlier run
            // after revalidation.
            mPreExecution = true;

            // A missing value is accepted when the JIT checker reports that it is linked in at run
            // time.
            if (string.IsNullOrEmpty(TrayName) && !mJitChecker("Plugin.TrayName"))
                throw new ArgumentException("Need a tray name");

            if (mDevice == null && !mJitChecker("Autosampler"))
                throw new ArgumentException("Need an autosampler");

            IsEmpty = checkIsTrayEmpty();
        }


        private bool checkIsTrayEmpty()
        {
            return mResourceManager.AreAllPositionsFree(TrayName, mDevice);
        }

        /// <summary>
        /// Executes the task(s).
        /// </summary>
        /// <exception cref="System.Exception">Any exception during the execution of the task(s)</exception>
        public void Execute()
        {
            IsEmpty = checkIsTrayEmpty();

            // Cleared only after the reading succeeds, so a throwing check leaves the task shown
            // as pending.
            mPreExecution = false;
        }

        /// <summary>
        /// Provides the text for the action to be shown in the task list
        /// </summary>
        public string GetTaskAction()
        {
            var result = mPreExecution ? LocalizeAdvancedToolkit.CheckTrayOccupancy_GetTaskAction_Not_yet_clear :
                            IsEmpty ? LocalizeAdvancedToolkit.CheckTrayOccupancy_GetTaskAction_Empty :
                                      LocalizeAdvancedToolkit.CheckTrayOccupancy_GetTaskAction_Not_empty;
            return string.Format(LocalizeAdvancedToolkit.CheckTrayOccupancy_GetTaskAction_Check_the_position_occupancy_for__0____1_, TrayName ?? LocalizeAdvancedToolkit.CheckTrayOccupancy_GetTaskAction__N_A_, result);
        }

        private bool mPreExecution = true;

        public void SetDevice(IDevice yourDevice) { mDevice = yourDevice; }

        public IResourceManager ResourceManager { set { mResourceManager = value; } }

        public Func<string, bool> JitChecker { set { mJitChecker = value; } }
    }

}
