/*
 * Checks that each reader returns FileNotFound, rather than throwing, when its companion file
 * (.par beside .mlc, .cfg beside .sgr) or its frames or A-scans are absent.
 */
using System;
using System.IO;
using Xunit;

namespace DataSetLoading.Tests
{
    public class MissingFilesTests
    {
        [Fact]
        public void MissingParametersOrEmptyFolderGiveFileNotFound()
        {
            // .mlc with a frame but no .par
            string mlcDir = Dialogs.TempDir();
            string mlc = Path.Combine(mlcDir, "scan.mlc");
            File.WriteAllText(mlc, "MLC\nType:VOLUME\n");
            // The frame exists, so only the missing scan.par can cause the result.
            File.WriteAllBytes(Path.Combine(mlcDir, "0-0.vwr"), new byte[80]);
            Assert.Equal(LoadingErrorEnum.FileNotFound, new MlcDataSetReader(16000000, 2048, mlc, false, true, true).Read());

            // .mlc and .par in a folder with no frames
            File.Delete(Path.Combine(mlcDir, "0-0.vwr"));
            // Now the parameters exist and the frames do not.
            File.WriteAllText(Path.Combine(mlcDir, "scan.par"), "65:5\n66:4\n");
            Assert.Equal(LoadingErrorEnum.FileNotFound, new MlcDataSetReader(16000000, 2048, mlc, false, true, true).Read());

            // .sgr with no .cfg
            string sgr = Path.Combine(Dialogs.TempDir(), "scan.sgr");
            File.WriteAllBytes(sgr, new byte[256 * 160]);
            Assert.Equal(LoadingErrorEnum.FileNotFound, new SgrDataSetReader(16000000, 2048, sgr, false).Read());

            // .cfg in a folder with no A-scans
            string cfg = Path.Combine(Dialogs.TempDir(), "scan.cfg");
            // A zero-filled 2048-byte header, the same size MonolithReaderTests writes; both .cfg
            // readers then see the same empty folder.
            File.WriteAllBytes(cfg, new byte[2048]);
            Assert.Equal(LoadingErrorEnum.FileNotFound, new CfgRawDataSetReader(16000000, 2048, cfg, false).Read());
            Assert.Equal(LoadingErrorEnum.FileNotFound, new CfgSaftDataSetReader(16000000, 2048, cfg, false).Read());
        }
    }
}
