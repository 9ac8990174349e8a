/*
 * Wraps the Virtual Server COM interop to restore a saved virtual machine and to save a running
 * one, each through a task that is waited on and then checked for completion. Both methods trace
 * failures and rethrow them to BuildMachineManager, which decides how the reservation ends.
 * SetSecurity applies an authentication blanket to a COM proxy through CoSetProxyBlanket.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Microsoft.VirtualServer.Interop;

namespace BuildVirtualizerProxy
{
    public class VirtualServerInterop
    {
        /// <summary>
        /// Uses the same switch name as BuildMachineManager, so one configured level controls
        /// tracing in both classes.
        /// </summary>
        static TraceSwitch m_TraceSwitch = new TraceSwitch("General", String.Empty);

        /// <summary>
        /// Arguments for CoSetProxyBlanket: Windows NT authentication, no authorization service,
        /// default authentication level, impersonate level and no capability flags.
        /// </summary>
        private const uint EOAC_NONE = 0x0;
        private const uint RPC_C_AUTHN_WINNT = 10;
        private const uint RPC_C_AUTHZ_NONE = 0x0;
        private const uint RPC_C_AUTHN_LEVEL_DEFAULT = 0x0;
        private const uint RPC_C_IMP_LEVEL_IMPERSONATE = 3;

        [DllImport("Ole32.dll", CharSet = CharSet.Auto)]
        public static extern int CoSetProxyBlanket(IntPtr pProxy,
            uint dwAuthnSvc, uint dwAuthzSvc, uint pServerPrincName,
            uint dwAuthLevel, uint dwImpLevel, IntPtr pAuthInfo,
            uint dwCapabilities);

        /// <summary>
        /// Applies the blanket to the object's IDispatch proxy and returns the HRESULT unchanged;
        /// zero means success, and callers must check the result themselves.
        /// </summary>
        public static int SetSecurity(object objDCOM)
        {
            IntPtr IDispatchFrom = Marshal.GetIDispatchForObject(objDCOM);
            int hr = CoSetProxyBlanket(IDispatchFrom,
                RPC_C_AUTHN_WINNT,
                RPC_C_AUTHZ_NONE,
                0,
                RPC_C_AUTHN_LEVEL_DEFAULT,
                RPC_C_IMP_LEVEL_IMPERSONATE,
                IntPtr.Zero,
                EOAC_NONE);
            // GetIDispatchForObject adds a reference, which is released here once the blanket is
            // set.
            Marshal.Release(IDispatchFrom);
            return hr;
        }


        /// <summary>
        /// Requires the machine to be in the saved state and throws otherwise, so a machine that is
        /// running or off is never started by this path. A failed or timed-out restore is traced
        /// and rethrown; in the worker, this ends the reservation before it becomes Ready.
        /// </summary>
        public static void RestoreBuildMachine(string buildMachine)
        {
            try
            {
                if (m_TraceSwitch.TraceInfo)
                {
                    Trace.TraceInformation("Restoring build machine.\nBuild Machine = '{0}'", buildMachine);
                }
                
                VMVirtualServer virtualServer;
                virtualServer = new VMVirtualServer();
                // Creates a fresh VMVirtualServer on each call; FindVirtualMachine looks the
                // machine up by its configured name.
                VMVirtualMachine virtualMachine = virtualServer.FindVirtualMachine(buildMachine);
                if (virtualMachine.State != VMVMState.VMVMState_Saved)
                {
                    throw new Exception("The build machine was not in a saved state! Bad.");
                }
                IVMTask restoreState = virtualMachine.Startup();
                // The wait is bounded, so IsComplete decides whether the restore finished or the
                // wait ran out.
                restoreState.WaitForCompletion(60000);
                if (!restoreState.IsComplete)
                {
                    throw new Exception("Timed out waiting for restore to complete!");
                }

                if (m_TraceSwitch.TraceInfo)
                {
                    Trace.TraceInformation("Build machine was successfully restored.\nBuild Machine = '{0}'", buildMachine);
                }
            }
            catch (Exception error)
            {
                if (m_TraceSwitch.TraceError)
                {
                    Trace.TraceError("The following error occured waiting to restore from saved state:\nBuild Machine = '{0}'\nException = '{1}'", buildMachine, error);
                }
                throw error;
            }
        }

        /// <summary>
        /// Returns at once if the machine is already saved; otherwise it saves it. shouldBeRunning
        /// affects only tracing: when it is false, finding the machine not saved is logged as a
        /// warning before the save.
        /// </summary>
        public static void SaveBuildMachine(string buildMachine, bool shouldBeRunning)
        {
            try
            {
                if (m_TraceSwitch.TraceInfo)
                {
                    Trace.TraceInformation("Saving build machine.\nBuild Machine = '{0}'", buildMachine);
                }
                
                VMVirtualServer virtualServer;
                virtualServer = new VMVirtualServer();
                VMVirtualMachine virtualMachine = virtualServer.FindVirtualMachine(buildMachine);
                if (virtualMachine.State == VMVMState.VMVMState_Saved)
                {
                    if (m_TraceSwitch.TraceInfo)
                    {
                        Trace.TraceInformation("Build machine was already saved (good).\nBuild Machine = '{0}'", buildMachine);
                    }
                    return;
                }
                else if (m_TraceSwitch.TraceWarning && shouldBeRunning == false)
                {
                    Trace.TraceWarning("Build machine was left running. Will now save.\nBuild Machine = '{0}'", buildMachine);
                }
                // Uses the same bounded wait and completion check as the restore. A timeout
                // throws, which stops EnsureCleanState before it reaches the remaining machines.
                IVMTask saveState = virtualMachine.Save();
                saveState.WaitForCompletion(60000);
                if (!saveState.IsComplete)
                {
                    throw new Exception("Timed out waiting for save to complete!");
                }

                if (m_TraceSwitch.TraceInfo)
                {
                    Trace.TraceInformation("Build machine was successfully saved.\nBuild Machine = '{0}'", buildMachine);
                }
            }
            catch (Exception error)
            {
                if (m_TraceSwitch.TraceError)
                {
                    Trace.TraceError("The following error occured waiting to save state:\nBuild Machine = '{0}'\nException = '{1}'", buildMachine, error);
                }
                throw error;
            }
        }


    }
}
