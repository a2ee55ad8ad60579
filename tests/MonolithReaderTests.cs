/*
 * Writes Monolith scans, made of a 2048-byte .cfg header plus one h_v.raw file of little-endian
 * Int16 samples per A-scan. The tests check the raw reader's absolute-value grid and the SAFT
 * reader's scaled reconstruction. They also check the message shown for a channel 1 header and the
 * error shown when a SAFT grid is too large.
 */
using System;
using System.IO;
using Xunit;

namespace DataSetLoading.Tests
{
    public class MonolithReaderTests
    {
        private const int Depth = 8;

        // The .cfg header: channel, "A122", depth count, velocity 5900, sampling rate 2.5 MHz,
        // steps 2 mm horizontally and 3 mm vertically.
        private static string WriteHeader(string dir, int channel, int depth, int stepHoriz)
        {
            byte[] header = new byte[2048];
            header[2] = (byte)channel;
            header[4] = 65; header[5] = 49; header[6] = 50; header[7] = 50;
            // Two-byte fields are stored low byte first, so depth 1000 becomes 232 then 3. Offset
            // 197 holds the sampling rate in tenths.
            header[160] = (byte)depth; header[161] = (byte)(depth >> 8);
            header[184] = 5900 & 0xff; header[185] = 5900 >> 8;
            header[197] = 25;
            header[206] = (byte)stepHoriz;
            header[208] = 3;
            string file = Path.Combine(dir, "scan.cfg");
            File.WriteAllBytes(file, header);
            return (file);
        }

        private static void WriteAscan(string dir, int h, int v, params short[] samples)
        {
            using (BinaryWriter bw = new BinaryWriter(File.Create(Path.Combine(dir, h + "_" + v + ".raw"))))
            {
                foreach (short sample in samples)
                {
                    bw.Write(sample);
                }
            }
        }

        private static short Sample(int h, int v, int i)
        {
            // One sample is short.MinValue, whose absolute value 32768 fits only unsigned, so the
            // reader must take it without overflow. The other samples alternate in sign with
            // magnitude 100h+10v+i.
            if (h == 2 && v == 1 && i == 3) return (short.MinValue);
            return ((short)((i % 2 == 0 ? -1 : 1) * (100 * h + 10 * v + i)));
        }

        [Fact]
        public void RawReadsAscanGrid()
        {
            string dir = Dialogs.TempDir();
            string file = WriteHeader(dir, 2, Depth, 2);
            for (int h = 0; h < 3; h++)
                for (int v = 0; v < 2; v++)
                {
                    short[] samples = new short[Depth];
                    for (int i = 0; i < Depth; i++) samples[i] = Sample(h, v, i);
                    WriteAscan(dir, h, v, samples);
                }

            CfgRawDataSetReader reader = new CfgRawDataSetReader(16000000, 2048, file, false);
            // an A-scan that another program holds open for reading is still read
            using (File.OpenRead(Path.Combine(dir, "1_0.raw")))
            {
                Assert.Equal(LoadingErrorEnum.OK, reader.Read());
            }
            Assert.Equal(DataSetType.MONOLITH_CFG_ADVANCED, reader.DataType);
            // Two vertical rows give X = 2 and three horizontal positions give Z = 3. X spans 3 mm
            // × 1 and Z spans 2 mm × 2 = 4.
            Assert.Equal(new[] { 2, Depth, 3 }, new[] { reader.dimensionGLX, reader.dimensionGLY, reader.dimensionGLZ });
            // depth step = velocity / (2000 * 2.5 MHz): the sampling rate keeps its tenths
            Assert.Equal(new[] { 3f, 5900f / (2000 * 2.5f) * (Depth - 1), 4f }, new[] { reader.sizeGLX, reader.sizeGLY, reader.sizeGLZ });
            for (int h = 0; h < 3; h++)
                for (int v = 0; v < 2; v++)
                    for (int i = 0; i < Depth; i++)
                    {
                        // Layout is [h][depth][v]: h=2, v=1, i=3 sits at 2*16+3*2+1 = 39 and holds
                        // 32768.
                        Assert.Equal(Math.Abs((int)Sample(h, v, i)), reader.dataSet[h * Depth * 2 + i * 2 + v]);
                        Assert.Equal(Math.Abs((int)Sample(h, v, i)), reader.cubesSet[h * Depth * 2 + i * 2 + v]);
                    }
        }

        [Fact]
        public void SaftReconstructsRow()
        {
            // 100 mm apart, each A-scan reaches only its own column: the output is |sample| / 2,
            // scaled so that the largest (255 / 2) is 65535.
            string dir = Dialogs.TempDir();
            string file = WriteHeader(dir, 3, Depth, 100);
            WriteAscan(dir, 0, 0, 0, 51, 0, 0, 0, 0, 0, 0);
            WriteAscan(dir, 1, 0, 0, 0, 0, -255, 0, 0, 0, 0);

            CfgSaftDataSetReader reader = new CfgSaftDataSetReader(16000000, 2048, file, false);
            Assert.Equal(LoadingErrorEnum.OK, reader.Read());
            Assert.Equal(new[] { 1, Depth, 2 }, new[] { reader.dimensionGLX, reader.dimensionGLY, reader.dimensionGLZ });
            Assert.Equal(new[] { 0f, 5f * (Depth - 1), 5f }, new[] { reader.sizeGLX, reader.sizeGLY, reader.sizeGLZ });
            // The SAFT output fills the full 16-bit range.
            Assert.Equal(16, reader.dataBitCount);
            ushort[] expected = new ushort[2 * Depth];
            // 65535 × 25.5 / 127.5 = 13107 at depth 1 of h=0. The -255 at depth 3 of h=1 gives the
            // maximum, at Depth+3 = 11.
            expected[1] = 13107;
            expected[Depth + 3] = 65535;
            Assert.Equal(expected, reader.dataSet);
            Assert.Equal(expected, reader.cubesSet);
        }

        [Fact]
        public void SimpleDeviceShowsMessage()
        {
            string dir = Dialogs.TempDir();
            // Channel 1 makes both readers show MessageNoMonolithSimple in a MessageForm and
            // return NoReport instead of loading.
            string file = WriteHeader(dir, 1, Depth, 2);
            WriteAscan(dir, 0, 0, 1);
            WriteAscan(dir, 1, 1, 1);

            DataSetReader[] readers = { new CfgRawDataSetReader(16000000, 2048, file, false), new CfgSaftDataSetReader(16000000, 2048, file, false) };
            foreach (DataSetReader reader in readers)
            {
                string shown = null;
                // Disposing the answering timer after each Read keeps it from acting on a later
                // form.
                using (Dialogs.Answer<MessageForm>(f => shown = f.MessageText))
                {
                    Assert.Equal(LoadingErrorEnum.NoReport, reader.Read());
                }
                Assert.Equal(DictionaryAdv.Languages.GuiResource.MessageNoMonolithSimple, shown);
            }
        }

        [Fact]
        public void SaftGridBeyondGpuMemoryShowsError()
        {
            string dir = Dialogs.TempDir();
            string file = WriteHeader(dir, 2, 1000, 2);
            WriteAscan(dir, 0, 0, 1);
            // A-scans 1000 apart on both axes, with 1000 samples each, make the SAFT grid so large
            // that the reader shows a MessageForm and returns NoReport.
            WriteAscan(dir, 1000, 1000, 1);

            string shown = null;
            using (Dialogs.Answer<MessageForm>(f => shown = f.MessageText))
            {
                Assert.Equal(LoadingErrorEnum.NoReport, new CfgSaftDataSetReader(16000000, 2048, file, false).Read());
            }
            Assert.Contains("1985", shown);
        }
    }
}
