using System;
using Agilent.SA.LicenseHandler;

namespace Agilent.Sa.Module.Security
{
    #region SecureStorageField
    /// <summary>
    /// Flags: Initialized can combine several fields, e.g. SerialNumber | Licensing = 0x09.
    /// </summary>
    [Flags]
    public enum SecureStorageField
    {
        Uninitialized = 0x00,
        SerialNumber = 0x01,
        ModelNumber = 0x02,
        ManufacturingId = 0x04,
        Licensing = 0x08,
        HardwareStatistics = 0x10
    }
    #endregion SecureStorageField

    public interface ISecureStorageModule
    {
        string SerialNumber { get; }

        string ModelNumber { get; }

        string ManufacturingId { get; }

        /// <summary>
        /// Every write needs an authorization code; the bool result reports whether it was
        /// accepted.
        /// </summary>
        bool SetInformation(string serialNumber, string modelNumber, string manufacturingId, uint authCode);

        byte[] Licensing { get; }

        bool SetLicensing(byte[] value, uint authCode);

        byte[] HardwareStatistics { get; }

        bool SetHardwareStatistics(byte[] value, uint authCode);

        int BusNumber { get; }

        int DeviceNumber { get; }

        /// <summary>
        /// Uninitialized (0) means no field has been written yet.
        /// </summary>
        SecureStorageField Initialized { get; }
        /// <summary>
        /// Needs the same authorization code as a write.
        /// </summary>
        void Erase(uint authCode);


        /// <summary>
        /// Challenge code used when generating the authorization code used to write data.
        /// </summary>
        uint ChallengeCode { get; }

        /// <summary>
        /// Name of the associated configuration file without the '.xml' extension
        /// </summary>
        string ConfigName { get; }
    }
}
