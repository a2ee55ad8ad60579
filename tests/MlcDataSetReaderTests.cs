/*
 * Builds MLC scans on disk: a metafile naming the scan type, a key:value .par file, and 4-row by
 * 5-column frames of UInt32 pixels named h-v.vwr. The tests then check the grid geometry, the
 * [horiz pixel][depth][vert] layout of dataSet and cubesSet, and the progress reports. They also
 * cover single-row and B-scan handling, upper-case extensions, a fractional frame step and the two
 * origin flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DataSetLoading.Tests
{
    public class MlcDataSetReaderTests
    {
        // Frames 5 px wide (40 mm) and 4 px deep (30 mm); frames 50 mm apart = 5 px, so they abut.
        private const string Par = "20:50\n21:5\n35:3\n36:10\n63:40\n64:30\n65:5\n66:4\n";

        /// <summary>
        /// Packs frame h, v, row j and column k into decimal digits, so a misplaced value shows
        /// which coordinate is off; the largest value here, 1143, fits in UInt16.
        /// </summary>
        private static int Pixel(int h, int v, int j, int k)
        {
            return (1000 * h + 100 * v + 10 * j + k);
        }

        private static string Write(string par, string type, params string[] frames)
        {
            string dir = Dialogs.TempDir();
            File.WriteAllText(Path.Combine(dir, "scan.mlc"), "MLC\n" + type + "\n");
            File.WriteAllText(Path.Combine(dir, "scan.par"), par);
            foreach (string frame in frames)
            {
                string[] hv = frame.Split('-');
                // Rows j are written outer and columns k inner, so each frame file is row-major.
                using (BinaryWriter bw = new BinaryWriter(File.Create(Path.Combine(dir, frame + ".vwr"))))
                {
                    for (int j = 0; j < 4; j++)
                    {
                        for (int k = 0; k < 5; k++)
                        {
                            bw.Write((UInt32)Pixel(int.Parse(hv[0]), int.Parse(hv[1]), j, k));
                        }
                    }
                }
            }
            return (Path.Combine(dir, "scan.mlc"));
        }

        [Fact]
        public void ReadsVolumeGrid()
        {
            string file = Write(Par, "Type:VOLUME", "0-0", "1-0", "0-1", "1-1");
            MlcDataSetReader reader = new MlcDataSetReader(16000000, 2048, file, false, true, true);
            List<int> progress = new List<int>();
            reader.ProgressChanged += (percent, message) => progress.Add(percent);

            // a frame that another program holds open for reading is still read
            using (File.OpenRead(Path.Combine(Path.GetDirectoryName(file), "0-0.vwr")))
            {
                // Read succeeds only if the reader opens frames with read sharing, since the
                // handle held above stays open.
                Assert.Equal(LoadingErrorEnum.OK, reader.Read());
            }
            Assert.Equal(DataSetType.MIRALITE_MLC, reader.DataType);
            // Two vertical frames give X = 2 and the depth gives Y = 4. Two 5 px horizontal frames
            // abut into Z = 10, and 90 mm is the 50 mm frame step plus the 40 mm frame width.
            Assert.Equal(new[] { 2, 4, 10 }, new[] { reader.dimensionGLX, reader.dimensionGLY, reader.dimensionGLZ });
            Assert.Equal(new[] { 5f, 30f, 90f }, new[] { reader.sizeGLX, reader.sizeGLY, reader.sizeGLZ });
            // Four frames give 25 each, and then 100 is reported a second time.
            Assert.Equal(new[] { 25, 50, 75, 100, 100 }, progress);
            // layout [horiz pixel][depth][vert]
            for (int h = 0; h < 2; h++)
                for (int v = 0; v < 2; v++)
                    for (int j = 0; j < 4; j++)
                        for (int k = 0; k < 5; k++)
                        {
                            // Index = (h*5+k)*8 + j*2 + v, where 8 = 4 depth × 2 vert; for
                            // example, h=1, v=1, j=2, k=3 gives 8*8+4+1 = 69.
                            int index = (h * 5 + k) * 4 * 2 + j * 2 + v;
                            Assert.Equal(Pixel(h, v, j, k), reader.dataSet[index]);
                            Assert.Equal(Pixel(h, v, j, k), reader.cubesSet[index]);
                        }
        }

        [Fact]
        public void SingleRowAndBscanGiveTwoEqualLayers()
        {
            // one row of frames: a single slice
            MlcDataSetReader row = new MlcDataSetReader(16000000, 2048, Write(Par, "Type:VOLUME", "0-0", "1-0"), false, true, true);
            Assert.Equal(LoadingErrorEnum.OK, row.Read());
            Assert.Equal(new[] { 2, 4, 10 }, new[] { row.dimensionGLX, row.dimensionGLY, row.dimensionGLZ });
            Assert.Equal(0.0001f, row.sizeGLX, 6);
            // A single row is stored as two equal vertical layers. Column k=2 of frame 1 is pixel
            // 7, and row 3 lands at 62 and again at 63, while sizeGLX is 0.0001 rather than zero.
            Assert.Equal(Pixel(1, 0, 3, 2), row.dataSet[(5 + 2) * 8 + 3 * 2]);
            Assert.Equal(Pixel(1, 0, 3, 2), row.dataSet[(5 + 2) * 8 + 3 * 2 + 1]);

            // Type:BSCAN: the one .vwr beside the metafile, no grid scan
            string bscan = Write(Par, "Type:BSCAN", "1-1");
            // A B-scan reads scan.vwr beside the metafile, so the written h-v frame is renamed to
            // that name.
            File.Move(Path.Combine(Path.GetDirectoryName(bscan), "1-1.vwr"), Path.ChangeExtension(bscan, ".vwr"));
            MlcDataSetReader frame = new MlcDataSetReader(16000000, 2048, bscan, false, true, true);
            Assert.Equal(LoadingErrorEnum.OK, frame.Read());
            // Z is one frame's 5 px and 40 mm; column 4, row 2 lands at 4*8+2*2 = 36, with the
            // copy at 37.
            Assert.Equal(new[] { 2, 4, 5 }, new[] { frame.dimensionGLX, frame.dimensionGLY, frame.dimensionGLZ });
            Assert.Equal(40f, frame.sizeGLZ);
            Assert.Equal(Pixel(1, 1, 2, 4), frame.dataSet[4 * 8 + 2 * 2]);
            Assert.Equal(Pixel(1, 1, 2, 4), frame.dataSet[4 * 8 + 2 * 2 + 1]);

            // the same with upper-case extensions
            string upper = Path.ChangeExtension(bscan, ".MLC");
            File.Move(bscan, upper);
            File.Move(Path.ChangeExtension(bscan, ".par"), Path.ChangeExtension(bscan, ".PAR"));
            File.Move(Path.ChangeExtension(bscan, ".vwr"), Path.ChangeExtension(bscan, ".VWR"));
            frame = new MlcDataSetReader(16000000, 2048, upper, false, true, true);
            Assert.Equal(LoadingErrorEnum.OK, frame.Read());
            Assert.Equal(Pixel(1, 1, 2, 4), frame.dataSet[4 * 8 + 2 * 2]);
        }

        [Fact]
        public void FractionalFrameStep()
        {
            // 25.5 mm at 10 mm a pixel: the second frame starts 2 px on, the scan spans 65.5 mm
            MlcDataSetReader reader = new MlcDataSetReader(16000000, 2048, Write(Par.Replace("20:50", "20:25.5"), "Type:VOLUME", "0-0", "1-0", "0-1", "1-1"), false, true, true);
            Assert.Equal(LoadingErrorEnum.OK, reader.Read());
            // The second frame starts at pixel 2, so Z is 2+5 = 7, and column 4 of frame h=1 sits
            // at pixel 6: 6*8+3*2+1 = 55.
            Assert.Equal(7, reader.dimensionGLZ);
            Assert.Equal(65.5f, reader.sizeGLZ);
            Assert.Equal(Pixel(1, 1, 3, 4), reader.dataSet[(2 + 4) * 8 + 3 * 2 + 1]);
        }

        [Theory]
        [InlineData(true, true, 0f)]
        [InlineData(false, true, -20.5f)]
        [InlineData(false, false, -20.5f + 10 * (3 - 1) / 2f)]
        public void OriginCentresOddFrameWidth(bool edgeZero, bool centerZero, float originZ)
        {
            // With the frame width at 41 mm, both flags true put the origin at 0. With only the
            // second flag true it is -20.5, half of 41, and with neither it moves 10 towards zero,
            // to -10.5.
            string file = Write(Par.Replace("63:40", "63:41"), "Type:VOLUME", "0-0", "1-0", "0-1");
            MlcDataSetReader reader = new MlcDataSetReader(16000000, 2048, file, false, edgeZero, centerZero);
            Assert.Equal(LoadingErrorEnum.OK, reader.Read());
            Assert.Equal(originZ, reader.originGLZ);
        }
    }
}
