/*
 * Picks a reader from the file's extension, lower-cased so .MLC counts too, and uses a "saft"
 * argument to choose between the two .cfg readers. It subscribes a console printer to the reader's
 * progress event, runs Read once, and prints the GL and cube geometry and the bit count. When a
 * volume was produced, it also prints the maximum and sum of both arrays. The exit code is 0 for
 * OK, 1 for any other result, and 2 for a usage error or an unknown extension.
 */
using System;
using System.IO;
using System.Linq;
using DataSetLoading;

namespace Example
{
    /// <summary>
    /// Plays the viewer's part: Example FILE [saft] [full] loads FILE with the reader for its
    /// extension and prints the progress and the results.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example FILE [saft] [full]");
                return (2);
            }
            string file = args[0];
            bool full = args.Contains("full");
            // Both limits go to every reader unchanged; 128 * 1024 * 1024 is 134217728.
            int maxTextureAllSize = 128 * 1024 * 1024;
            int maxTextureDimSize = 2048;

            DataSetReader reader;
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".mlc":
                    reader = new MlcDataSetReader(maxTextureAllSize, maxTextureDimSize, file, full, true, true);
                    break;
                case ".sgr":
                    reader = new SgrDataSetReader(maxTextureAllSize, maxTextureDimSize, file, full);
                    break;
                case ".cfg":
                    // Only .cfg looks at "saft". Like "full", it matches any argument, including
                    // the file name itself.
                    if (args.Contains("saft"))
                    {
                        reader = new CfgSaftDataSetReader(maxTextureAllSize, maxTextureDimSize, file, full);
                    }
                    else
                    {
                        reader = new CfgRawDataSetReader(maxTextureAllSize, maxTextureDimSize, file, full);
                    }
                    break;
                default:
                    Console.WriteLine("unknown extension: " + file);
                    return (2);
            }

            // The handler is subscribed before Read, so every progress report made during loading
            // is printed.
            reader.ProgressChanged += (percent, message) => Console.WriteLine("progress " + percent + " " + message);
            LoadingErrorEnum result = reader.Read();
            Console.WriteLine("result " + result);
            Console.WriteLine("type " + reader.DataType);
            Console.WriteLine("dimensionGL " + reader.dimensionGLX + " " + reader.dimensionGLY + " " + reader.dimensionGLZ);
            Console.WriteLine("dimensionCubes " + reader.dimensionCubesX + " " + reader.dimensionCubesY + " " + reader.dimensionCubesZ);
            Console.WriteLine("originGL " + reader.originGLX + " " + reader.originGLY + " " + reader.originGLZ);
            Console.WriteLine("sizeGL " + reader.sizeGLX + " " + reader.sizeGLY + " " + reader.sizeGLZ);
            Console.WriteLine("dataBitCount " + reader.dataBitCount);
            if (reader.dataSet != null)
            {
                // The sums widen to long because adding many 16-bit values can pass int's range.
                // cubesSet is read under the same null check made on dataSet.
                Console.WriteLine("dataSet max " + reader.dataSet.Max(v => (int)v) + " sum " + reader.dataSet.Sum(v => (long)v));
                Console.WriteLine("cubesSet max " + reader.cubesSet.Max(v => (int)v) + " sum " + reader.cubesSet.Sum(v => (long)v));
            }
            return (result == LoadingErrorEnum.OK ? 0 : 1);
        }
    }
}
