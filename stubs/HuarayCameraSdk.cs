// 替身：华睿相机 SDK 与一台模拟线阵相机（设备在此无法连接）。
// 采集线程按 ExposureTime(μs) 逐帧输出 Width x Height 的 Mono8 图像，帧号 n 从 0 递增；
// 场景匀速经过线阵：帧 n 第 y 行第 x 列像素 = (OffsetX + x + n * Height + y) & 0xFF。
// 触发源 Line0 由模拟编码器连续触发；触发源 Software 时每帧等待 TriggerSoftware()。
using System;
using System.Collections.Generic;
using System.Threading;

namespace Huaray.CameraSdk
{
    /// <summary>模拟线阵相机</summary>
    public class SimulatedLineScanCamera
    {
        private const long SensorWidth = 4096;
        private const long SensorHeight = 2048;

        /// <summary>在线相机列表（仅一台）</summary>
        public static readonly List<SimulatedLineScanCamera> Devices = new List<SimulatedLineScanCamera> { new SimulatedLineScanCamera() };

        /// <summary>尺寸类属性: 与之相加的属性, 上限</summary>
        private static readonly Dictionary<string, string[]> Limits = new Dictionary<string, string[]>
        {
            ["Width"] = new[] { "OffsetX", "WidthMax" },
            ["OffsetX"] = new[] { "Width", "WidthMax" },
            ["Height"] = new[] { "OffsetY", "HeightMax" },
            ["OffsetY"] = new[] { "Height", "HeightMax" },
        };

        private readonly Dictionary<string, object> _features = new Dictionary<string, object>();
        private bool _open;
        private volatile bool _grabbing;
        private Thread _grabThread;
        private readonly AutoResetEvent _trigger = new AutoResetEvent(false);

        public string ModelName => "HR-LineScan-4K (Simulated)";

        public string SerialNumber => "SIM00000001";

        /// <summary>打开相机并载入默认参数；已打开时拒绝</summary>
        public bool Open()
        {
            if (_open) return false;
            _open = true;
            _features.Clear();
            _features["BinningHorizontal"] = 1L;
            _features["BinningVertical"] = 1L;
            _features["Width"] = SensorWidth;
            _features["Height"] = SensorHeight;
            _features["OffsetX"] = 0L;
            _features["OffsetY"] = 0L;
            _features["ExposureTime"] = 10000.0;
            _features["TriggerMode"] = "Off";
            _features["TriggerSource"] = "Line0";
            return true;
        }

        public void Close()
        {
            StopGrabbing();
            _open = false;
        }

        /// <summary>读取属性；WidthMax/HeightMax 为合像后的传感器尺寸</summary>
        public object GetFeature(string name)
        {
            if (name == "WidthMax") return SensorWidth / (long)_features["BinningHorizontal"];
            if (name == "HeightMax") return SensorHeight / (long)_features["BinningVertical"];
            return _features[name];
        }

        /// <summary>设置属性；超出传感器的尺寸或偏移被拒绝</summary>
        public bool SetFeature(string name, object value)
        {
            string[] limit;
            if (Limits.TryGetValue(name, out limit)
                && ((long)value < 0 || (long)value + (long)GetFeature(limit[0]) > (long)GetFeature(limit[1])))
                return false;
            _features[name] = value;
            return true;
        }

        /// <summary>开始采集，每帧在采集线程回调 (帧号, 宽, 高, 像素缓冲)；缓冲区逐帧复用</summary>
        public void StartGrabbing(Action<long, long, long, byte[]> onFrame)
        {
            long width = (long)_features["Width"], height = (long)_features["Height"], offsetX = (long)_features["OffsetX"];
            var exposure = TimeSpan.FromTicks((long)((double)_features["ExposureTime"] * 10));
            bool softwareTrigger = (string)_features["TriggerMode"] == "On" && (string)_features["TriggerSource"] == "Software";
            _trigger.Reset();
            _grabbing = true;
            _grabThread = new Thread(() =>
            {
                var buffer = new byte[width * height];
                for (long n = 0; _grabbing; n++)
                {
                    if (softwareTrigger) _trigger.WaitOne();
                    Thread.Sleep(exposure);
                    for (long y = 0; y < height; y++)
                        for (long x = 0; x < width; x++)
                            buffer[y * width + x] = (byte)(offsetX + x + n * height + y);
                    if (_grabbing) onFrame(n, width, height, buffer);
                }
            });
            _grabThread.Start();
        }

        /// <summary>软触发一帧（采集中多次触发合并为一次）</summary>
        public void TriggerSoftware()
        {
            _trigger.Set();
        }

        public void StopGrabbing()
        {
            _grabbing = false;
            _trigger.Set();
            _grabThread?.Join();
            _grabThread = null;
        }
    }
}
