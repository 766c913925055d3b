/*
 * Builds a LineScanStitchTool, sets each of its properties named on the command line as Name=Value
 * through reflection, runs it and prints its status, error text, frame count, image size and
 * stitched dimensions. The process exits with 0 when Run returns true and 1 otherwise.
 */
using System;
using System.Globalization;
using HuarayVMTool;

namespace LineScanStitchDemo
{
    /// <summary>
    /// 示例：代替 VisionMaster 按名称设置工具参数（Name=Value），执行并打印输出
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            using (var tool = new LineScanStitchTool())
            {
                foreach (var arg in args)
                {
                    // The split is at the first '=', so the value part may itself contain '='. For
                    // example, "StitchDirection=Horizontal" gives the property "StitchDirection"
                    // and the value "Horizontal".
                    int eq = arg.IndexOf('=');
                    var property = typeof(LineScanStitchTool).GetProperty(arg.Substring(0, eq));
                    // Convert.ChangeType turns the text into the property's own type. The
                    // invariant culture means numbers are parsed the same way on every machine
                    // locale.
                    property.SetValue(tool, Convert.ChangeType(arg.Substring(eq + 1), property.PropertyType, CultureInfo.InvariantCulture));
                }

                bool ok = tool.Run();
                Console.WriteLine($"Status: {tool.Status}");
                Console.WriteLine($"ErrorMessage: {tool.ErrorMessage}");
                Console.WriteLine($"ActualFrames: {tool.ActualFrames}");
                Console.WriteLine($"ImageSize: {tool.ImageSize}");
                // StitchedImage may be null. In that case both sides of the "x" print empty.
                Console.WriteLine($"StitchedImage: {tool.StitchedImage?.Width} x {tool.StitchedImage?.Height}");
                return ok ? 0 : 1;
            }
        }
    }
}
