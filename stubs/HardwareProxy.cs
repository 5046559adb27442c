// Stand-in for the instrument's hardware proxy: the real one drives the modules' EEPROM latches
// through the device driver. This one reads a hardware description file and keeps each latch's
// bytes in memory for the run; it has no control functions and no EEPROM header.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace HardwareProxy
{
    public class AssemblyInfo
    {
        public string AssemblyId { get; set; }
        public int BusNumber { get; set; }
        public int DeviceNumber { get; set; }
    }

    public class ManagedEepromHeader
    {
    }

    public static class HardwareManagerProxy
    {
        static ArrayList m_Assemblies = new ArrayList();
        static List<string> m_LatchNames = new List<string>();
        internal static List<byte[]> Latches = new List<byte[]>();
        static bool m_Built;

        // Loads <Hardware> with its <Assembly Id BusNumber DeviceNumber/> and
        // <EepromLatch Name NumberOfBytes>base64 of the first bytes</EepromLatch> elements;
        // the remaining arguments have no meaning for the stand-in.
        public static void Build(string filename, string[] addressArgs, bool simulate, int options)
        {
            XmlDocument document = new XmlDocument();
            document.Load(filename);

            m_Built = false;
            m_Assemblies = new ArrayList();
            m_LatchNames = new List<string>();
            Latches = new List<byte[]>();

            foreach (XmlElement element in document.DocumentElement.GetElementsByTagName("Assembly"))
            {
                m_Assemblies.Add(new AssemblyInfo
                {
                    AssemblyId = element.GetAttribute("Id"),
                    BusNumber = int.Parse(element.GetAttribute("BusNumber")),
                    DeviceNumber = int.Parse(element.GetAttribute("DeviceNumber"))
                });
            }

            foreach (XmlElement element in document.DocumentElement.GetElementsByTagName("EepromLatch"))
            {
                // Blank EEPROM reads as 0xFF
                byte[] bytes = new byte[int.Parse(element.GetAttribute("NumberOfBytes"))];
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = 0xFF;
                byte[] initial = Convert.FromBase64String(element.InnerText.Trim());
                Array.Copy(initial, bytes, initial.Length);

                m_LatchNames.Add(element.GetAttribute("Name"));
                Latches.Add(bytes);
            }

            m_Built = true;
        }

        public static bool HardwareBuilt()
        {
            return m_Built;
        }

        public static ArrayList GetAssemblyInfoList()
        {
            return m_Assemblies;
        }

        // A latch's handle is its position in the file plus one, so IntPtr.Zero means none.
        public static IntPtr GetEepromLatch(string name)
        {
            return new IntPtr(m_LatchNames.IndexOf(name) + 1);
        }
    }

    public class LatchWrapperBase
    {
        public static int GetLatchNumberOfBytes(IntPtr latch)
        {
            return HardwareManagerProxy.Latches[latch.ToInt32() - 1].Length;
        }
    }

    public class EepromLatchWrapper : LatchWrapperBase
    {
        // Copies count bytes from the latch, starting at targetStartPos, into the buffer; a range
        // past the latch's end throws, as a hardware failure does.
        public static bool Get(IntPtr latch, int count, byte[] buffer, int targetStartPos = 0)
        {
            Array.Copy(HardwareManagerProxy.Latches[latch.ToInt32() - 1], targetStartPos, buffer, 0, count);
            return true;
        }

        public static bool Set(IntPtr latch, int count, byte[] buffer, int targetStartPos = 0)
        {
            Array.Copy(buffer, 0, HardwareManagerProxy.Latches[latch.ToInt32() - 1], targetStartPos, count);
            return true;
        }

        public static int Ctrl(IntPtr latch) { return 0; }
        public static int Ctrl(IntPtr latch, int function) { return 0; }
        public static int Ctrl(IntPtr latch, int function, ref UInt32 data) { return 0; }
        public static int Ctrl(IntPtr latch, int function, ref Int32 data) { return 0; }
        public static int Ctrl(IntPtr latch, int function, ref double data) { return 0; }
        public static int Ctrl(IntPtr latch, int function, byte[] buffer) { return 0; }

        public static ManagedEepromHeader GetEepromHeader(IntPtr latch)
        {
            return new ManagedEepromHeader();
        }
    }
}
