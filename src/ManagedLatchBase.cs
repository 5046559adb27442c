using System;
using System.Linq;
using HardwareProxy;

//
// Although grouped here, these managed classes are distinct, with a base class.
// Please bind only to a concrete latch - i.e. ManagedEepromLatch, which should 
// provide all inherited methods from the ManagedLatchBase
//
namespace Agilent.Sa.Module.Security
{
    /// <summary>
    /// This holds the handle and cached state shared by concrete latches. Each derived constructor
    /// sets all four fields.
    /// </summary>
    public abstract class ManagedLatchBase
    {
        //
        // Protected member vars.
        //
        protected IntPtr m_UnmanagedLatch;
        protected bool m_Bound;
        protected string m_Name;
        protected int m_NumberOfBytes;

        //
        // Public properties
        //
        public bool Bound { get { return m_Bound; } }
        /// <summary>
        /// Setting Name does not rebind. The new name takes effect only on the next Bind.
        /// </summary>
        public string Name { get { return m_Name; } set { m_Name = value; } }
        /// <summary>
        /// This value is read from the latch at bind time and not refreshed afterwards.
        /// </summary>
        public int NumberOfBytes { get { return m_NumberOfBytes; } }
    }
}
