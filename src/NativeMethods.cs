using System.Runtime.InteropServices;

namespace Subspace.Net2
{
    /// <summary>
    /// Some Native Methods calls for Windows
    /// </summary>
    internal sealed class NativeMethods
    {
        //Windows Multimedia APIs
        [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "timeGetTime")]
        public static extern uint WinMM_GetTime(); //synonymous with GetTickCount but more accurate 

        /// <summary>
        /// Windows only. Each timeBeginPeriod must be matched by a timeEndPeriod with the same
        /// value.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        public static extern uint WinMM_BeginPeriod(uint uMilliseconds); //allows other threads to sleep with milliseconds accuracy

        [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        public static extern uint WinMM_EndPeriod(uint uMilliseconds); //ends the period set by WinMM_BeginPeriod

        private NativeMethods()
        {
            //prevent construction
        }
    }
}
