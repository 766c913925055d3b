/*
 * Wraps the SDK's device list in a camera object that is used in order. Open picks a device by
 * index and ApplyConfig writes the settings. StartGrabbing turns each device callback into a
 * FrameReceived event, ExecuteSoftwareTrigger requests single frames, and StopGrabbing and Close
 * end acquisition. The opened device is held in _device. ApplyConfig, StartGrabbing and
 * ExecuteSoftwareTrigger use it without a null check, so they need a successful Open first, while
 * StopGrabbing and Close also work when nothing is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Huaray.CameraSdk;

namespace HuarayVMCore.Camera
{
    /// <summary>
    /// 华睿相机封装：枚举、打开、配置、采集
    /// </summary>
    public class HuarayCamera : IDisposable
    {
        private SimulatedLineScanCamera _device;

        /// <summary>帧到达事件（在采集线程中触发）</summary>
        public event EventHandler<FrameReceivedEventArgs> FrameReceived;

        /// <summary>枚举在线相机</summary>
        public static List<DeviceInfo> EnumerateDevices()
        {
            return SimulatedLineScanCamera.Devices
                .Select(d => new DeviceInfo { ModelName = d.ModelName, SerialNumber = d.SerialNumber })
                .ToList();
        }

        /// <summary>按索引打开相机</summary>
        public bool Open(int index)
        {
            var devices = SimulatedLineScanCamera.Devices;
            // The device's own Open runs only after the index check passes. On failure the error
            // is logged and _device keeps its previous value.
            if (index < 0 || index >= devices.Count || !devices[index].Open())
            {
                LogHelper.LogError($"相机无法打开，索引={index}");
                return false;
            }
            _device = devices[index];
            return true;
        }

        /// <summary>
        /// 下发参数：先合像，再尺寸、偏移、曝光、增益、触发；相机拒绝时抛出异常
        /// </summary>
        public void ApplyConfig(CameraConfig config)
        {
            // Binning is written first so that the WidthMax and HeightMax read below reflect the
            // binned sensor size. Width and Height are also written before their offsets.
            SetFeature("BinningHorizontal", (long)config.BinningHorizontal);
            SetFeature("BinningVertical", (long)config.BinningVertical);
            SetFeature("Width", config.Width != 0 ? config.Width : _device.GetFeature("WidthMax"));
            SetFeature("Height", config.Height != 0 ? config.Height : _device.GetFeature("HeightMax"));
            SetFeature("OffsetX", config.OffsetX);
            SetFeature("OffsetY", config.OffsetY);
            // The casts fix the boxed type the device receives: binning goes as long and float
            // values go as double.
            SetFeature("ExposureTime", (double)config.ExposureTime);
            SetFeature("Gain", (double)config.Gain);
            SetFeature("TriggerMode", config.TriggerMode == TriggerMode.Continuous ? "Off" : "On");
            // TriggerSource is written only when triggering is on. In Continuous mode the device
            // keeps whatever source it already had.
            if (config.TriggerMode != TriggerMode.Continuous)
                SetFeature("TriggerSource", config.TriggerSource.ToString());
        }

        /// <summary>
        /// A refused feature throws, so ApplyConfig stops at the first refusal and the features
        /// written before it stay set.
        /// </summary>
        private void SetFeature(string name, object value)
        {
            if (!_device.SetFeature(name, value))
                throw new InvalidOperationException($"相机拒绝参数 {name}={value}");
        }

        /// <summary>开始采集</summary>
        public void StartGrabbing()
        {
            // The callback runs on the device's acquisition thread. The buffer is cloned so each
            // event gets its own pixels even if the device reuses its buffer. FrameReceived is
            // read at every frame, so a handler added later still receives the frames that follow.
            _device.StartGrabbing((number, width, height, buffer) => FrameReceived?.Invoke(this, new FrameReceivedEventArgs
            {
                FrameNumber = number,
                Width = width,
                Height = height,
                ImageData = (byte[])buffer.Clone(),
            }));
        }

        /// <summary>软触发一帧</summary>
        public void ExecuteSoftwareTrigger()
        {
            _device.TriggerSoftware();
        }

        /// <summary>停止采集</summary>
        public void StopGrabbing()
        {
            _device?.StopGrabbing();
        }

        /// <summary>关闭相机（可重复调用）</summary>
        public void Close()
        {
            // Clearing _device makes repeated Close calls, and a later StopGrabbing, do nothing.
            _device?.Close();
            _device = null;
        }

        /// <summary>释放资源</summary>
        public void Dispose()
        {
            Close();
        }
    }
}
