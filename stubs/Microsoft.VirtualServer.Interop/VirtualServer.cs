// Stand-in for the Virtual Server 2005 COM interop, which cannot be had here. It holds only what
// BuildVirtualizerProxy.VirtualServerInterop calls. Machines live in memory for the life of the
// process, keyed by name; a name seen for the first time starts saved, and tasks complete at once.
using System.Collections.Generic;

namespace Microsoft.VirtualServer.Interop
{
    public enum VMVMState
    {
        VMVMState_Saved,
        VMVMState_Running
    }

    public interface IVMTask
    {
        bool IsComplete { get; }
        void WaitForCompletion(int timeout);
    }

    public class VMVirtualServer
    {
        static Dictionary<string, VMVirtualMachine> m_Machines = new Dictionary<string, VMVirtualMachine>();

        public VMVirtualMachine FindVirtualMachine(string name)
        {
            lock (m_Machines)
            {
                VMVirtualMachine machine;
                if (!m_Machines.TryGetValue(name, out machine))
                {
                    machine = new VMVirtualMachine();
                    m_Machines.Add(name, machine);
                }
                return machine;
            }
        }
    }

    public class VMVirtualMachine
    {
        VMVMState m_State = VMVMState.VMVMState_Saved;

        public VMVMState State
        {
            get { return m_State; }
        }

        public IVMTask Startup()
        {
            m_State = VMVMState.VMVMState_Running;
            return new CompletedTask();
        }

        public IVMTask Save()
        {
            m_State = VMVMState.VMVMState_Saved;
            return new CompletedTask();
        }

        class CompletedTask : IVMTask
        {
            public bool IsComplete
            {
                get { return true; }
            }

            public void WaitForCompletion(int timeout)
            {
            }
        }
    }
}
