/*
 * xUnit tests drive LineScanStitchTool the way a host does: set properties, call Run, then read
 * the outputs, all against the single simulated camera. Expected pixels follow the simulated scene
 * value (OffsetX + x + n * Height + y) & 0xFF, so stitched frames continue the scene without a
 * seam. The using blocks dispose each tool before the next one opens the same shared device.
 */
using System;
using System.IO;
using Huaray.CameraSdk;
using VM.PlatformSDKCS;
using Xunit;

namespace HuarayVMTool.Tests
{
    /// <summary>
    /// 经 VisionMaster 的用法（设属性 → Run → 读输出）测试拼接工具；
    /// 像素按模拟相机的场景公式 (OffsetX + x + 行号) &amp; 0xFF 校验
    /// </summary>
    public class LineScanStitchToolTests
    {
        /// <summary>
        /// An 8x4 ROI with three frames keeps runs small. Three 4-row frames stack to 12 rows
        /// vertically, or three 8-column frames sit side by side as 24 columns.
        /// </summary>
        private static LineScanStitchTool SmallTool(string direction = "Vertical")
        {
            return new LineScanStitchTool { RoiWidth = 8, RoiHeight = 4, TotalFrames = 3, StitchDirection = direction };
        }

        [Fact]
        public void VerticalStitchStacksFramesInOrder()
        {
            using (var tool = SmallTool())
            {
                Assert.True(tool.Run());
                Assert.Equal(0, tool.Status);
                Assert.Equal(3, tool.ActualFrames);
                Assert.Equal("8x12", tool.ImageSize);
                Assert.Equal(VMPixelFormat.VMPIXEL_MONO8, tool.StitchedImage.Pixelformat);
                Assert.Equal(8, tool.StitchedImage.Width);
                Assert.Equal(12, tool.StitchedImage.Height);
                // Vertically, result row y is row y%4 of frame y/4, with scene value (y/4)*4 + y%4
                // = y, so every pixel is x + y. For example, row 5, column 3 comes from frame 1,
                // row 1: 3 + 4 + 1 = 8.
                for (int y = 0; y < 12; y++)
                    for (int x = 0; x < 8; x++)
                        Assert.Equal((byte)(x + y), tool.StitchedImage.ImageData[y * 8 + x]);
            }
        }

        [Fact]
        public void HorizontalStitchPlacesFramesSideBySide()
        {
            using (var tool = SmallTool("Horizontal"))
            {
                tool.OffsetX = 2;
                Assert.True(tool.Run());
                Assert.Equal("24x4", tool.ImageSize);
                Assert.Equal(24, tool.StitchedImage.Width);
                Assert.Equal(4, tool.StitchedImage.Height);
                // Horizontally, column x is column x%8 of frame x/8, shifted by OffsetX 2. For
                // example, x=9, y=1 is frame 1, column 1: 2 + 1 + 4 + 1 = 8.
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 24; x++)
                        Assert.Equal((byte)(2 + x % 8 + x / 8 * 4 + y), tool.StitchedImage.ImageData[y * 24 + x]);
            }
        }

        [Fact]
        public void ConfigurationReachesCameraAndRefusedRoiFails()
        {
            // A 0x0 ROI asks for the full binned size: 4096/2 by 2048/4 gives 2048x512. Hardware
            // mode must reach the device as TriggerMode "On" with source "Line0".
            using (var tool = new LineScanStitchTool { RoiWidth = 0, RoiHeight = 0, BinningHorizontal = 2, BinningVertical = 4, TotalFrames = 1, TriggerMode = "Hardware" })
            {
                Assert.True(tool.Run());
                Assert.Equal("2048x512", tool.ImageSize);
                Assert.Equal("On", SimulatedLineScanCamera.Devices[0].GetFeature("TriggerMode"));
                Assert.Equal("Line0", SimulatedLineScanCamera.Devices[0].GetFeature("TriggerSource"));
            }
            using (var tool = SmallTool())
            {
                tool.TriggerMode = "Software";
                Assert.True(tool.Run());
                Assert.Equal(3, tool.ActualFrames);
                Assert.Equal("Software", SimulatedLineScanCamera.Devices[0].GetFeature("TriggerSource"));
            }
            // OffsetX 4090 plus width 8 is 4098, beyond the 4096 columns, so the camera refuses
            // the ROI. The run is expected to fail with status -1 and the connection-failure
            // message.
            using (var tool = new LineScanStitchTool { RoiWidth = 8, OffsetX = 4090 })
            {
                Assert.False(tool.Run());
                Assert.Equal(-1, tool.Status);
                Assert.Equal("相机连接失败", tool.ErrorMessage);
            }
        }

        [Fact]
        public void SaveCreatesFolderAndRunSucceeds()
        {
            // A fresh GUID folder with a nested "out" directory ensures the folder does not exist
            // until Run creates it.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "out");
            using (var tool = SmallTool())
            {
                tool.SaveImagePath = Path.Combine(dir, "stitched.tif");
                Assert.True(tool.Run());
                Assert.True(Directory.Exists(dir));
            }
        }

        [Fact]
        public void ErrorPathsSetStatus()
        {
            using (var tool = SmallTool())
            {
                // With zero frames requested, no frame data arrives, which is expected to give
                // status -2 and the no-frame message.
                tool.TotalFrames = 0;
                Assert.False(tool.Run());
                Assert.Equal(-2, tool.Status);
                Assert.Equal("采图失败：未收到任何帧数据", tool.ErrorMessage);
            }
            using (var tool = SmallTool())
            {
                // A negative index fails the camera's index check, which is expected to give
                // status -1.
                tool.CameraIndex = -1;
                Assert.False(tool.Run());
                Assert.Equal(-1, tool.Status);
            }
        }

        [Fact]
        public void RunReopensCameraAndDisposeReleasesIt()
        {
            using (var tool = SmallTool())
            {
                // Index 5 is past the single simulated device, yet both runs are expected to
                // succeed. The second Run must also be able to open the camera again.
                tool.CameraIndex = 5;
                Assert.True(tool.Run());
                Assert.True(tool.Run());
            }
            // This block succeeds only if disposing the previous tool released the device, since
            // the simulated camera refuses Open while it is already open.
            using (var tool = SmallTool())
            {
                Assert.True(tool.Run());
            }
        }
    }
}
