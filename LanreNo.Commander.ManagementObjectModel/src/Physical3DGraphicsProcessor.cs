/*
 * Data holder for one host GPU: identifiers, video and system memory amounts, DirectX and pixel
 * shader versions, driver provider, version and dates, and whether it is enabled for
 * virtualization. Every member is an auto-property with no logic.
 */
namespace LanreNo.Commander.ManagementObjectModel {
    using System;

    public sealed class Physical3DGraphicsProcessor {

        #region Accessors
        public string Id { get; set; }

        public string Name { get; set; }

        public UInt64 TotalVideoMemory { get; set; }

        public UInt64 AvailableVideoMemory { get; set; }

        public UInt64 DedicatedSystemMemory { get; set; }

        public UInt64 DedicatedVideoMemory { get; set; }

        public UInt64 SharedSystemMemory { get; set; }

        public string DirectXVersion { get; set; }
        
        public string PixelShaderVersion { get; set; }
        
        public string DriverProvider { get; set; }
        
        public string DriverVersion { get; set; }
        
        public DateTime DriverDate { get; set; }

        public DateTime DriverInstalled { get; set; }
        
        public bool EnabledForVirtualization { get; set; }

        public string Path { get; set; }
        #endregion
    }
}
