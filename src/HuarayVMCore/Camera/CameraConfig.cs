/*
 * Plain data types shared by the tool and the camera wrapper: the trigger choices, the settings
 * HuarayCamera.ApplyConfig writes to the device, the identity of an enumerated device, and the
 * per-frame payload raised by HuarayCamera.FrameReceived.
 */
using System;

namespace HuarayVMCore.Camera
{
    /// <summary>触发模式</summary>
    public enum TriggerMode
    {
        /// <summary>
        /// ApplyConfig maps Continuous to the device TriggerMode "Off" and both other values to
        /// "On". Software and Hardware therefore differ on the device only through TriggerSource.
        /// </summary>
        Continuous,
        Software,
        Hardware,
    }

    /// <summary>触发源</summary>
    public enum TriggerSource
    {
        /// <summary>
        /// ApplyConfig sends the enum name itself ("Line0" or "Software") as the TriggerSource
        /// value, so these names are the strings the device receives.
        /// </summary>
        Line0,
        Software,
    }

    /// <summary>相机参数（Width/Height 为 0 表示合像后的全尺寸）</summary>
    public class CameraConfig
    {
        public float ExposureTime { get; set; }
        public float Gain { get; set; }
        public TriggerMode TriggerMode { get; set; }
        public TriggerSource TriggerSource { get; set; }
        /// <summary>
        /// A value of 0 is replaced by the device's WidthMax, which ApplyConfig reads after binning
        /// has been written.
        /// </summary>
        public long Width { get; set; }
        public long Height { get; set; }
        public long OffsetX { get; set; }
        public long OffsetY { get; set; }
        public int BinningHorizontal { get; set; }
        public int BinningVertical { get; set; }
    }

    /// <summary>枚举到的相机信息</summary>
    public class DeviceInfo
    {
        public string ModelName { get; set; }
        public string SerialNumber { get; set; }
    }

    /// <summary>帧到达事件参数（像素为本帧独有的副本）</summary>
    public class FrameReceivedEventArgs : EventArgs
    {
        public long FrameNumber { get; set; }
        public long Width { get; set; }
        public long Height { get; set; }
        /// <summary>
        /// This is a clone of the device buffer, so a handler may keep it after later frames
        /// arrive.
        /// </summary>
        public byte[] ImageData { get; set; }
    }
}
