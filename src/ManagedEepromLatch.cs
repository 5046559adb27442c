using System;
using HardwareProxy;

namespace Agilent.Sa.Module.Security
{
    //
    // Classes prefixed with 'Managed' are just higher level managed code wrappers
    // for the low level latch routines of the hardware proxy.
    //
    // This ManagedEepromLatch class provides method calls used to access to an EEPROM 
    // latch, e.g. Module_EepromLatch for the Agilent modules.dll library.
    //
    // Note: Bind to this class and expose Get() and Set() to managed code. This current
    //       hardware layer call pattern for an EEPROM latch class is bind(), get() and set() usually.
    //
    public class ManagedEepromLatch : ManagedLatchBase
    {
        // Constructor 
        public ManagedEepromLatch()
        {
            // The object starts unbound with a zero handle. Bind must succeed before Get, Set or
            // Ctrl receive a usable handle.
            m_UnmanagedLatch = IntPtr.Zero;
            m_Bound = false;
            m_Name = "";
            m_NumberOfBytes = 0;
        }

        // Constructor 
        public ManagedEepromLatch(string name)
        {
            m_UnmanagedLatch = IntPtr.Zero;
            m_Bound = false;
            m_Name = name;
            m_NumberOfBytes = 0;
        }

        // Constructor
        public ManagedEepromLatch(string name, IntPtr unmanagedLatch)
        {
            // The handle is taken as already bound, and its byte count is read from it at once.
            m_UnmanagedLatch = unmanagedLatch;
            m_Bound = true;
            m_Name = name;
            m_NumberOfBytes = LatchWrapperBase.GetLatchNumberOfBytes(unmanagedLatch);
        }

        //
        // Public properties
        //
        public ManagedEepromHeader Header { get { return EepromLatchWrapper.GetEepromHeader(m_UnmanagedLatch); } }

        //
        // Class methods
        //

        // Bind to the latch with the current name
        public void Bind()
        {
            // Bind to an unmanaged latch with the given name
            m_UnmanagedLatch = HardwareManagerProxy.GetEepromLatch(m_Name);

            // A zero handle means the proxy gave no latch for this name. This is reported by an
            // exception that includes the name.
            if (m_UnmanagedLatch != IntPtr.Zero)
            {
                m_Bound = true;
                m_NumberOfBytes = LatchWrapperBase.GetLatchNumberOfBytes(m_UnmanagedLatch);
            }
            else
            {
                throw new Exception("ManagedEepromLatch.Bind() - Failed to bind to latch: " + m_Name);
            }
        }

        // Bind to the latch with the given name
        public void Bind(string name)
        {
            // The name is stored before binding, so it is kept even if Bind throws.
            m_Name = name;
            Bind();
        }

        //
        // Passthru methods to the unmanaged, wrapped latch - just expose Get() and Set() 
        //
        public bool Set(int count, byte[] buffer)
        {
            // All Get, Set and Ctrl calls pass the stored handle as is. Before a successful bind,
            // that handle is IntPtr.Zero.
            return EepromLatchWrapper.Set(m_UnmanagedLatch, count, buffer);
        }

        /// <summary>
        /// targetStartPos is passed unchanged to the wrapper, which decides how the offset applies.
        /// </summary>
        public bool Set(int count, byte[] buffer, int targetStartPos)
        {
            return EepromLatchWrapper.Set(m_UnmanagedLatch, count, buffer, targetStartPos);
        }

        public bool Get(int count, byte[] buffer)
        {
            return EepromLatchWrapper.Get(m_UnmanagedLatch, count, buffer);
        }

        public bool Get(int count, byte[] buffer, int targetStartPos)
        {
            return EepromLatchWrapper.Get(m_UnmanagedLatch, count, buffer, targetStartPos);
        }

        //
        // Control methods passed through to the unmanaged latch
        //
        public int Ctrl()
        {
            return EepromLatchWrapper.Ctrl(m_UnmanagedLatch);
        }

        /// <summary>
        /// Function codes and data are passed through unchanged. Their meaning and the returned
        /// status come from the wrapper.
        /// </summary>
        public int Ctrl(int function)
        {
            return EepromLatchWrapper.Ctrl(m_UnmanagedLatch, function);
        }

        public int Ctrl(int function, ref UInt32 data)
        {
            return EepromLatchWrapper.Ctrl(m_UnmanagedLatch, function, ref data);
        }

        public int Ctrl(int function, ref Int32 data)
        {
            return EepromLatchWrapper.Ctrl(m_UnmanagedLatch, function, ref data);
        }

        public int Ctrl(int function, ref double data)
        {
            return EepromLatchWrapper.Ctrl(m_UnmanagedLatch, function, ref data);
        }

        public int Ctrl(int function, byte[] buffer)
        {
            return EepromLatchWrapper.Ctrl(m_UnmanagedLatch, function, buffer);
        }
    }
}
