using System;
using System.IO;
using Agilent.Sa.Module.Security;

namespace Example
{
    // Example [simulation master file]: lists the modules of the simulated storage that the file
    // names or, without a file, of the hardware that deviceSecureStorage.xml in the current folder
    // describes.
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                SecureStorage.Simulated = true;
                SecureStorage.SimulationFilename = Path.GetFullPath(args[0]);
            }

            foreach (ISecureStorageModule module in SecureStorage.Instance.Modules)
            {
                Console.WriteLine("{0}: bus {1}, device {2}", module.ConfigName, module.BusNumber, module.DeviceNumber);
                Console.WriteLine("  SerialNumber: {0}", module.SerialNumber);
                Console.WriteLine("  ModelNumber: {0}", module.ModelNumber);
                Console.WriteLine("  ManufacturingId: {0}", module.ManufacturingId);
                Console.WriteLine("  Licensing: {0} bytes", module.Licensing == null ? 0 : module.Licensing.Length);
                Console.WriteLine("  HardwareStatistics: {0} bytes", module.HardwareStatistics == null ? 0 : module.HardwareStatistics.Length);
                Console.WriteLine("  Initialized: {0}", module.Initialized);
                Console.WriteLine("  ChallengeCode: {0}", module.ChallengeCode);
            }

            foreach (string error in SecureStorage.Instance.ErrorList)
                Console.WriteLine(error);
        }
    }
}
