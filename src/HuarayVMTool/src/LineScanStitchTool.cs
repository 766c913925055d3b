/*
 * Opens a Huaray camera, applies exposure, gain, trigger and ROI settings, grabs a fixed number of
 * frames and joins them into one Mono8 image for VisionMaster. Run drives the sequence OpenCamera,
 * CaptureFrames, StitchFrames and, optionally, SaveStitchedImage. It reports the outcome through
 * Status, ErrorMessage and the output properties instead of throwing. The camera stays in _camera
 * between runs: each Run closes the previous connection before opening a new one, and Dispose
 * releases the last one. Frames arrive on the camera's FrameReceived event and are collected under
 * a lock while the calling thread polls, then are laid end to end along Y or X.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VM.PlatformSDKCS;
using HuarayVMCore;
using HuarayVMCore.Camera;

namespace HuarayVMTool
{
    /// <summary>
    /// 线阵相机行扫描拼接工具 (HT_LineScanStitch)
    /// 流程：连接相机 → 配置参数 → 循环采图 → 软件拼接 → 输出拼接后的图像
    /// 支持垂直拼接（沿Y方向扩展）和水平拼接（沿X方向扩展）
    /// </summary>
    public class LineScanStitchTool : IDisposable
    {
        #region 可配置属性（前端）

        /// <summary>相机索引（0=第一台在线相机）</summary>
        public int CameraIndex { get; set; } = 0;

        /// <summary>曝光时间 (μs)</summary>
        public float ExposureTime { get; set; } = 10000f;

        /// <summary>增益 (dB)</summary>
        public float Gain { get; set; } = 0f;

        /// <summary>触发模式 (Continuous / Software / Hardware)</summary>
        public string TriggerMode { get; set; } = "Continuous";

        /// <summary>要采集的总帧数</summary>
        public int TotalFrames { get; set; } = 100;

        /// <summary>拼接方向: Vertical(垂直拼接,Y方向扩展) / Horizontal(水平拼接,X方向扩展)</summary>
        public string StitchDirection { get; set; } = "Vertical";

        /// <summary>ROI宽度(像素,0=全宽)</summary>
        public long RoiWidth { get; set; } = 2048;

        /// <summary>ROI高度（像素，0=全高)</summary>
        public long RoiHeight { get; set; } = 2048;

        /// <summary>X偏移 (0)</summary>
        public long OffsetX { get; set; } = 0;

        /// <summary>Y偏移 (0)</summary>
        public long OffsetY { get; set; } = 0;

        /// <summary>水平合像(1)</summary>
        public int BinningHorizontal { get; set; } = 1;

        /// <summary>垂直合像(1)</summary>
        public int BinningVertical { get; set; } = 1;

        /// <summary>保存图像路径(空=不保存)</summary>
        public string SaveImagePath { get; set; } = "";

        #endregion

        #region 运行时状态

        /// <summary>
        /// Owned by this tool: replaced on every OpenCamera call and released in Dispose, so it
        /// must not be shared with other code.
        /// </summary>
        private HuarayCamera _camera;

        #endregion

        #region 输出属性（后端返回给 VisionMaster）

        /// <summary>拼接后的完整图像数据（VM 原生格式）</summary>
        public ImageBaseData StitchedImage { get; private set; }

        /// <summary>实际采集帧数</summary>
        public int ActualFrames { get; private set; }

        /// <summary>图像尺寸（格式: "WidthxHeight"）</summary>
        public string ImageSize { get; private set; }

        /// <summary>状态码(0=成功,负数=失败)</summary>
        public int Status { get; private set; }

        /// <summary>错误信息</summary>
        public string ErrorMessage { get; private set; }

        #endregion

        #region 执行逻辑

        /// <summary>
        /// 执行线阵拼接流程
        /// </summary>
        public bool Run()
        {
            try
            {
                // Reset at the start so a failure code left by a previous Run does not carry over
                // into this one.
                Status = 0;
                ErrorMessage = "";

                // 1. 打开相机
                if (!OpenCamera())
                {
                    // Status codes used by Run: -1 camera not opened, -2 no frames received, -3
                    // any exception; 0 means success.
                    Status = -1;
                    ErrorMessage = "相机连接失败";
                    return false;
                }

                // 2. 采集多帧图像（内部通过 _camera.FrameReceived 缓存）
                var frames = CaptureFrames();
                // A timeout in CaptureFrames can still return a partial list; only an empty list
                // is treated as failure here.
                if (frames == null || frames.Count == 0)
                {
                    Status = -2;
                    ErrorMessage = "采图失败：未收到任何帧数据";
                    return false;
                }

                // 3. 按帧序号排序
                frames.Sort((a, b) => a.FrameNumber.CompareTo(b.FrameNumber));

                // 4. 拼接图像
                ActualFrames = frames.Count;

                // Any value other than exactly "Vertical", including "vertical" or an empty
                // string, selects horizontal stitching.
                bool isVertical = StitchDirection == "Vertical";
                byte[] stitchedData = StitchFrames(frames, isVertical);

                // 5. 转换为 VM ImageBaseData（Mono8）
                int frameW = (int)frames[0].Width;
                // The output size is taken from the first frame, so every frame is expected to
                // share its width and height. These dimensions must match the ones StitchFrames
                // uses to size the buffer.
                int frameH = (int)frames[0].Height;
                // Example: 100 frames of 2048x2048 give 2048x204800 when vertical, or 204800x2048
                // when horizontal.
                int outW = isVertical ? frameW : frameW * frames.Count;
                int outH = isVertical ? frameH * frames.Count : frameH;

                // The buffer holds one byte per pixel, which is why the Mono8 format is declared
                // here.
                StitchedImage = new ImageBaseData(
                    stitchedData,
                    (uint)stitchedData.Length,
                    outW,
                    outH,
                    VMPixelFormat.VMPIXEL_MONO8
                );

                ImageSize = $"{outW}x{outH}";
                Status = 0;

                // 6. 可选保存
                if (!string.IsNullOrEmpty(SaveImagePath))
                {
                    // Save errors are only logged inside SaveStitchedImage, so Run still returns
                    // true when saving fails.
                    SaveStitchedImage(stitchedData, outW, outH, SaveImagePath);
                }

                // Drops references to the per-frame buffers; StitchedImage keeps the stitched
                // copy.
                frames.Clear(); // 释放原始帧引用
                return true;
            }
            catch (Exception ex)
            {
                Status = -3;
                ErrorMessage = "拼接异常: " + ex.Message;
                return false;
            }
        }

        #region 相机操作

        /// <summary>
        /// 打开相机并配置参数
        /// </summary>
        private bool OpenCamera()
        {
            try
            {
                // 关闭上一次连接
                if (_camera != null)
                {
                    // Closes the earlier connection first so the same device can be opened again
                    // on this call.
                    _camera.Close();
                    _camera.Dispose();
                    _camera = null;
                }

                // 枚举相机
                var devices = HuarayCamera.EnumerateDevices();
                if (devices.Count == 0)
                {
                    LogHelper.LogError("未检测到华睿相机设备");
                    return false;
                }

                // An index past the end selects the last device. For example, with CameraIndex 5
                // and two cameras online, idx becomes 1.
                int idx = Math.Min(CameraIndex, devices.Count - 1);
                LogHelper.LogInfo($"连接相机: {devices[idx].ModelName} (SN:{devices[idx].SerialNumber})");

                _camera = new HuarayCamera();
                if (!_camera.Open(idx))
                {
                    LogHelper.LogError($"打开相机失败，索引={idx}");
                    return false;
                }

                // 配置参数
                var config = new CameraConfig
                {
                    ExposureTime = ExposureTime,
                    Gain = Gain,
                    TriggerMode = ParseTriggerMode(TriggerMode),
                    TriggerSource = TriggerMode == "Software" ? TriggerSource.Software : TriggerSource.Line0,
                    Width = RoiWidth,
                    Height = RoiHeight,
                    OffsetX = OffsetX,
                    OffsetY = OffsetY,
                    BinningHorizontal = BinningHorizontal,
                    BinningVertical = BinningVertical,
                };
                // Settings are applied after Open succeeds and before grabbing starts in
                // CaptureFrames.
                _camera.ApplyConfig(config);

                LogHelper.LogInfo($"相机配置完成: 曝光={ExposureTime}μs, 增益={Gain}dB, 触发={TriggerMode}, ROI={RoiWidth}x{RoiHeight}, 合像={BinningHorizontal}x{BinningVertical}");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.LogError("打开相机异常: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 开始循环采集 TotalFrames 帧，返回缓存的帧列表
        /// </summary>
        private List<FrameReceivedEventArgs> CaptureFrames()
        {
            // The target is copied once so a change to TotalFrames during capture does not alter
            // the stopping condition.
            int totalFrames = TotalFrames; // 固定采集总数
            var frames = new List<FrameReceivedEventArgs>();
            var framesLock = new object();
            bool capturing = true;

            // 订阅帧到达事件
            EventHandler<FrameReceivedEventArgs> handler = (sender, e) =>
            {
                // The handler runs on the camera's callback thread. The lock keeps the list
                // consistent with the polling loop, and the count check discards frames beyond the
                // target.
                lock (framesLock)
                {
                    if (capturing && frames.Count < totalFrames)
                        frames.Add(e);
                }
            };
            _camera.FrameReceived += handler;

            try
            {
                _camera.StartGrabbing();
                LogHelper.LogInfo($"开始采集，目标帧数: {totalFrames}...");

                // 等待采集完成
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The timeout is at least 60 s, or 200 ms per frame when that is longer. For
                // example, 100 frames gives max(60000, 20000) = 60000 ms, while 1000 frames gives
                // 200000 ms.
                int timeout = Math.Max(60000, totalFrames * 200); // 至少1分钟，每帧200ms
                while (true)
                {
                    lock (framesLock)
                    {
                        // The count is read under the same lock the handler uses, so the check
                        // sees every frame added so far.
                        if (frames.Count >= totalFrames) break;
                    }

                    if (sw.ElapsedMilliseconds > timeout)
                    {
                        LogHelper.LogError($"采图超时，已收到 {frames.Count}/{totalFrames} 帧");
                        break;
                    }
                    // In Software mode a trigger is sent on every 5 ms poll until enough frames
                    // arrive. Other modes rely on the camera producing frames by itself.
                    if (TriggerMode == "Software") _camera.ExecuteSoftwareTrigger();
                    System.Threading.Thread.Sleep(5);
                }
            }
            finally
            {
                // The flag is cleared before unsubscribing so that a callback already in flight
                // adds nothing once capture has ended.
                capturing = false;
                _camera.FrameReceived -= handler;
                _camera.StopGrabbing();
            }

            LogHelper.LogInfo($"采集完成，共收到 {frames.Count} 帧");
            return frames;
        }

        #endregion

        #region 图像拼接

        /// <summary>
        /// 拼接采集到的帧
        /// </summary>
        /// <param name="frames">按序排序后的帧</param>
        /// <param name="isVertical">true=垂直拼接(沿Y方向扩展), false=水平拼接(沿X方向扩展)</param>
        private byte[] StitchFrames(List<FrameReceivedEventArgs> frames, bool isVertical)
        {
            // Each frame is assumed to be Mono8 data of exactly Width*Height bytes, laid out row
            // by row with no padding.
            int frameW = (int)frames[0].Width;
            int frameH = (int)frames[0].Height;
            int n = frames.Count;

            if (n == 0) return new byte[0];

            // 计算输出尺寸
            int outW = isVertical ? frameW : frameW * n;
            int outH = isVertical ? frameH * n : frameH;

            // Every frame is copied into one contiguous row-major canvas that is outW bytes wide.
            byte[] canvas = new byte[outW * outH];

            for (int i = 0; i < n; i++)
            {
                byte[] frameData = frames[i].ImageData;

                if (isVertical)
                {
                    // 垂直拼接：依次粘贴到第 i*frameH 行的位置
                    int offset = i * frameH * outW; // 每帧占 frameH 行
                    // Vertical stacking is a single block copy, because frame i fills rows
                    // i*frameH through (i+1)*frameH-1 completely. For 2048x2048 frames, frame 3
                    // starts at 3*2048*2048 = 12582912.
                    Array.Copy(frameData, 0, canvas, offset, frameData.Length);
                }
                else
                {
                    // 水平拼接：按行交错粘贴（每行偏移 i*frameW）
                    for (int row = 0; row < frameH; row++)
                    {
                        int src = row * frameW;
                        // Horizontal placement copies row by row, since each canvas row mixes all
                        // frames. With frameW 4, frameH 2 and 3 frames, outW is 12. Row 1 of frame
                        // 1 then reads from src 4 and writes to dst 1*12+4 = 16.
                        int dst = row * outW + i * frameW;
                        Array.Copy(frameData, src, canvas, dst, frameW);
                    }
                }
            }

            // The size in MB uses integer division, so it rounds down; anything under 1 MB shows
            // as 0.
            LogHelper.LogInfo($"拼接完成: {outW}x{outH}, {n} 帧, {canvas.Length/ 1024 / 1024}MB");
            return canvas;
        }

        #endregion

        #region 图像保存

        /// <summary>保存拼接图像</summary>
        private void SaveStitchedImage(byte[] data, int width, int height, string path)
        {
            try
            {
                // 确保目录存在
                var dir = Path.GetDirectoryName(path);
                // GetDirectoryName returns an empty value for a bare file name, in which case the
                // file goes to the current directory and nothing is created.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // 转换为 Bitmap 并保存
                using (var bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
                {
                    var palette = bmp.Palette;
                    // An 8bpp indexed bitmap does not start with a gray palette. Mapping index i
                    // to RGB(i,i,i) makes the pixel bytes display as grayscale.
                    for (int i = 0; i < 256; i++)
                        palette.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);
                    bmp.Palette = palette;

                    var bmpData = bmp.LockBits(
                        new System.Drawing.Rectangle(0, 0, width, height),
                        System.Drawing.Imaging.ImageLockMode.WriteOnly,
                        System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                    // Stride is the row width rounded up to a multiple of 4. For example, a width
                    // of 1001 gives a stride of 1004, so a single bulk copy would misalign every
                    // row after the first.
                    for (int y = 0; y < height; y++) // 按行复制，跳过行尾的四字节对齐填充
                        System.Runtime.InteropServices.Marshal.Copy(data, y * width, bmpData.Scan0 + y * bmpData.Stride, width);
                    bmp.UnlockBits(bmpData);

                    // The file is written as TIFF regardless of the extension in path.
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Tiff);
                }
                LogHelper.LogInfo("结果已保存: " + path);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("保存图像失败: " + ex.Message);
            }
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 解析触发模式字符串
        /// </summary>
        private static TriggerMode ParseTriggerMode(string mode)
        {
            switch (mode)
            {
                case "Software": return HuarayVMCore.Camera.TriggerMode.Software;
                case "Hardware": return HuarayVMCore.Camera.TriggerMode.Hardware;
                // Any unrecognised string, including null, falls back to Continuous. In
                // OpenCamera, every mode except "Software" also gets Line0 as its trigger source.
                default: return HuarayVMCore.Camera.TriggerMode.Continuous;
            }
        }

        #endregion

        #endregion

        #region IDisposable

        private bool _disposed;

        /// <summary>释放资源</summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                // Errors during shutdown are swallowed, so Dispose does not throw even if the
                // camera is already closed or disconnected.
                try { _camera?.StopGrabbing(); _camera?.Close(); _camera?.Dispose(); }
                catch { }
                _camera = null;
                // Repeated Dispose calls do nothing after the first.
                _disposed = true;
            }
        }

        #endregion
    }
}
