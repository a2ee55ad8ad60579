/*
 * Writes three 256 × 160 byte frames and a key:value scan.cfg. The test answers the encoder factor
 * dialog with 2.5 after reading its preset of 1.0, then checks the geometry, the quarter-size
 * cubes and the mirrored [255 - column][row][frame] layout.
 */
using System;
using System.IO;
using Xunit;

namespace DataSetLoading.Tests
{
    public class SgrDataSetReaderTests
    {
        [Fact]
        public void ReadsFramesWithOperatorsEncoderFactor()
        {
            string dir = Dialogs.TempDir();
            string file = Path.Combine(dir, "scan.sgr");
            byte[] bytes = new byte[256 * 160 * 3];
            for (int n = 0; n < bytes.Length; n++)
            {
                // n % 251 makes neighbouring bytes differ. Because 251 divides neither 256 nor
                // 160, rows and frames do not repeat each other.
                bytes[n] = (byte)(n % 251);
            }
            File.WriteAllBytes(file, bytes);
            // The third field in "22:160:extra" must not stop that line being read as 160.
            File.WriteAllText(Path.Combine(dir, "scan.cfg"), "19:100.5\n20:12\n21:30\n22:160:extra\n115:0.5\n");

            float shown = 0;
            SgrDataSetReader reader = new SgrDataSetReader(16000000, 2048, file, false);
            // the data file is held open for reading by another program
            using (File.OpenRead(file))
            using (Dialogs.Answer<EnterEncoderFactorForm>(f => { shown = f.EncoderFactor; f.EncoderFactor = 2.5f; }))
            {
                Assert.Equal(LoadingErrorEnum.OK, reader.Read());
            }

            Assert.Equal(1.0f, shown);
            Assert.Equal(DataSetType.INTROVISOR_SGR, reader.DataType);
            Assert.Equal(new[] { 3, 160, 256 }, new[] { reader.dimensionGLX, reader.dimensionGLY, reader.dimensionGLZ });
            Assert.Equal(new[] { 3, 40, 64 }, new[] { reader.dimensionCubesX, reader.dimensionCubesY, reader.dimensionCubesZ });
            Assert.Equal(new[] { 0f, 12f, 100.5f }, new[] { reader.originGLX, reader.originGLY, reader.originGLZ });
            // 0.5 mm * factor 2.5 * (3 frames - 1)
            Assert.Equal(new[] { 2.5f, 160f, 30f }, new[] { reader.sizeGLX, reader.sizeGLY, reader.sizeGLZ });
            // frame i, row j, column k lands at [255 - k][j][i]
            int i = 2, j = 7, k = 3;
            // For i=2, j=7, k=3, the byte at (2*160+7)*256+3 = 83715 lands at 252*480+7*3+2 =
            // 120983.
            Assert.Equal(bytes[(i * 160 + j) * 256 + k], reader.dataSet[(255 - k) * 160 * 3 + j * 3 + i]);
        }
    }
}
