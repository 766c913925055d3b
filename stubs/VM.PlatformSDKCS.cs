// 替身：VisionMaster 平台 SDK（VM.PlatformSDKCS）。宿主程序在此无法运行，
// 这里只保留工具与示例、测试用到的图像类型。
namespace VM.PlatformSDKCS
{
    /// <summary>像素格式</summary>
    public enum VMPixelFormat
    {
        VMPIXEL_MONO8,
    }

    /// <summary>VM 图像数据：保存传入的像素与尺寸</summary>
    public class ImageBaseData
    {
        public ImageBaseData(byte[] data, uint length, int width, int height, VMPixelFormat format)
        {
            ImageData = data;
            Width = width;
            Height = height;
            Pixelformat = format;
        }

        public byte[] ImageData { get; }

        public int Width { get; }

        public int Height { get; }

        public VMPixelFormat Pixelformat { get; }
    }
}
