/*
 * Looks up a configured module by the name in Object, runs a position query activity for it in the
 * device session and stores the resulting coordinates in millimetres.
 */
using Ctc.Palplus.Integration.Driver.Activities;
using Ctc.Palplus.Integration.Driver.Entities;
using JaldaVo.PAL3;
using System;

namespace JaldaVo.Chronos.Plugin.AdvancedToolkit
{
    public class GetObjectPosition : ITaskForDevice
    {
        private IPAL3Services mPAL;

        /// <summary>
        /// The object whose position has been determined
        /// </summary>
        public string Object { get; set; }

        public void PreValidate() { }

        public void PostValidate() { }

        /// <summary>
        /// Executes the task(s).
        /// </summary>
        /// <exception cref="System.Exception">Any exception during the execution of the task(s)</exception>
        public void Execute()
        {
            var theTarget =  mPAL.ConfigService.GetModuleByName(Object);
            var activity = new Ctc.Palplus.Integration.Driver.Activities.GetObjectPosition(mPAL.Session) { Target = theTarget };
            // ReturnValue is cast to a vector, and each axis quantity is then converted to
            // millimetres and unboxed to double.
            var actionResult = (EuclideanVector)mPAL.ExecuteActivity(activity).ReturnValue;
            this.Xmm = (double)actionResult.QuantityX.ConvertTo("mm");
            this.Ymm = (double)actionResult.QuantityY.ConvertTo("mm");
            this.Zmm = (double)actionResult.QuantityZ.ConvertTo("mm");
        }

        public double Xmm { get; private set; }
        public double Ymm { get; private set; }
        public double Zmm { get; private set; }


        public string GetTaskAction()
        {
            return "Get the position of object " + (this.Object ?? "(N/A)");
        }

        [DevicesLimited(typeof(IPAL3Services))]
        public void SetDevice(IDevice yourDevice)
        {
            // The as cast leaves mPAL null for any device that does not implement IPAL3Services,
            // which DevicesLimited names as the accepted device type.
            mPAL = yourDevice as IPAL3Services;
        }

    }
}
