// Stand-in for the GPU SAFT reconstruction library DataSetProcessingOnCUDA, which can't be had
// here. It does the reconstruction on the CPU as a plain delay-and-sum, with only the members
// that DataSetLoading calls.
using System;

namespace DataSetProcessingOnCUDA
{
    public static class Memory
    {
        /// <summary>
        /// Memory of the stand-in device: a fixed 2 GiB.
        /// </summary>
        public static UInt64 GetMemorySize()
        {
            return (2UL * 1024 * 1024 * 1024);
        }
    }

    public class CudaErrorException : Exception
    {
        public CudaErrorException(int errorNumber) : base("CUDA error " + errorNumber)
        {
            this.ErrorNumber = errorNumber;
        }

        public int ErrorNumber { get; private set; }
    }

    public class A1220Monolith : IDisposable
    {
        private float stepHoriz;
        private float stepVert;
        private float depthStep;

        /// <summary>
        /// Steps and depth span in mm; velocity in mm/us and sampling rate in MHz are taken but
        /// the depth step comes from the span alone.
        /// </summary>
        public A1220Monolith(int countHoriz, int countVert, float stepHoriz, float stepVert, int depthCount, float velocity, float samplingRate, float depthSpan)
        {
            this.ResultSizeX = countHoriz;
            this.ResultSizeY = depthCount;
            this.SliceCount = countVert;
            this.stepHoriz = stepHoriz;
            this.stepVert = stepVert;
            this.depthStep = depthSpan / (depthCount - 1);
        }

        public int ResultSizeX { get; private set; }
        public int ResultSizeY { get; private set; }
        public int SliceCount { get; private set; }

        /// <summary>
        /// Bytes of the input (Int16), the map (one byte a position) and the output (float).
        /// </summary>
        public static UInt64 GetNeededMemorySize(int countHoriz, int countVert, float stepHoriz, float stepVert, int depthCount, float depthSpan)
        {
            UInt64 positions = (UInt64)countHoriz * (UInt64)countVert;
            return (positions * (UInt64)depthCount * (sizeof(short) + sizeof(float)) + positions);
        }

        /// <summary>
        /// input is [horiz][vert][depth] and map [horiz][vert]; the result is [vert][horiz][depth].
        /// Each point is the absolute sum, over the mapped A-scans, of the sample at the distance
        /// from that A-scan, divided by validCount.
        /// </summary>
        public float[] CalculateSaftRaw(short[] input, bool[] map, int validCount)
        {
            int countHoriz = this.ResultSizeX;
            int countVert = this.SliceCount;
            int depthCount = this.ResultSizeY;
            float[] output = new float[countHoriz * countVert * depthCount];

            for (int v = 0; v < countVert; v++)
            {
                for (int h = 0; h < countHoriz; h++)
                {
                    for (int d = 0; d < depthCount; d++)
                    {
                        double z = d * this.depthStep;
                        double sum = 0.0;
                        for (int h2 = 0; h2 < countHoriz; h2++)
                        {
                            for (int v2 = 0; v2 < countVert; v2++)
                            {
                                if (!map[h2 * countVert + v2])
                                {
                                    continue;
                                }
                                double dx = (h - h2) * this.stepHoriz;
                                double dy = (v - v2) * this.stepVert;
                                int index = (int)Math.Round(Math.Sqrt(dx * dx + dy * dy + z * z) / this.depthStep);
                                if (index < depthCount)
                                {
                                    sum += input[(h2 * countVert + v2) * depthCount + index];
                                }
                            }
                        }
                        output[(v * countHoriz + h) * depthCount + d] = (float)(Math.Abs(sum) / validCount);
                    }
                }
            }
            return (output);
        }

        public void Dispose()
        {
        }
    }
}
