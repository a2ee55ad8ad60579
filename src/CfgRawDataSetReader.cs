/*
 * Builds a 3D volume straight from a directory of raw trace files named by grid position as
 * horiz_vert.raw, with no reconstruction step. Read runs a fixed sequence. CheckForData scans the
 * directory for the index range on each axis, and ReadHeader validates the named file's header and
 * derives physical sizes. CheckSizes then picks depth limits for the display volume and for the
 * coarser cubes volume, and ReadDataVolume loads every file into both. Each step relies on fields
 * set by the one before it, so the order in Read must be kept. Depth is reduced by keeping the
 * largest absolute sample that lands on each output cell.
 */
using System;
using System.IO;
using System.Collections.Generic;


// read data from Monolith configuration file file.
namespace DataSetLoading
{
    public class CfgRawDataSetReader : DataSetReader
    {
        /// <summary>
        /// Smallest and largest horizontal and vertical indices parsed from file names. The first
        /// values are added to the loop offsets in ReadDataVolume to rebuild each file name.
        /// </summary>
        protected int firstHorizPosition;
        protected int lastHorizPosition;
        protected int firstVertPosition;
        protected int lastVertPosition;

        /// <summary>
        /// Number of grid positions on each axis, counted as max minus min plus one. Gaps in the
        /// numbering are therefore included, and positions with no file simply leave their cells at
        /// zero.
        /// </summary>
        protected int fileCountHoriz;
        protected int fileCountVert;

        /// <summary>
        /// Output grid size. Horizontal and vertical come from the file counts, not the header,
        /// while depth is the per-trace sample count read from the header.
        /// </summary>
        protected int pixelHorizFromFile;
        protected int pixelVertFromFile;
        protected int pixelDepthFromFile;

        /// <summary>
        /// Depth cells kept in dataSet and the number of source samples per kept cell, both set by
        /// CheckSizes and used by ReadOneFile for index mapping.
        /// </summary>
        private int pixelDepthLimit;
        private double scaleDepth;

        /// <summary>
        /// The same pair for the coarser cubesSet volume, whose depth limit is always 100.
        /// </summary>
        private int cubesPixelDepthLimit;
        private double cubesScaleDepth;

        public CfgRawDataSetReader(Int32 maxTextureAllSize, Int32 maxTextureDimSize, string dataFileName, bool isFull)
            : base(maxTextureAllSize, maxTextureDimSize, dataFileName, isFull)
        {
        }

        /// <summary>
        /// Returns FileNotFound when no usable grid exists, otherwise passes on any header error.
        /// CheckSizes and ReadDataVolume run only after a successful header, since they divide and
        /// allocate by values it sets.
        /// </summary>
        public override LoadingErrorEnum Read()
        {
            if (!CheckForData())
            {
                return (LoadingErrorEnum.FileNotFound);
            }

            LoadingErrorEnum headerError = ReadHeader();
            if (headerError != LoadingErrorEnum.OK)
            {
                return (headerError);
            }
            else
            {
                CheckSizes();
                ReadDataVolume();
                return (LoadingErrorEnum.OK);
            }
        }

        private bool CheckForData()
        {
            // The file named in the constructor only serves to locate the directory and the
            // header; every matching file in that directory counts toward the grid.
            string fileDirectory = System.IO.Path.GetDirectoryName(fileName);

            // find the max and min for x and y
            string[] files = System.IO.Directory.GetFiles(fileDirectory, "*_*.raw");

            if (files.Length == 0)
            {
                return (false);
            }

            int horizMin = Int32.MaxValue;
            int horizMax = -1;
            int vertMin = Int32.MaxValue;
            int vertMax = -1;

            for (int i = 0; i < files.Length; i++)
            {
                // Reduces a path such as dir/12_7.raw to 12_7, then splits it at the last
                // underscore, giving horizontal 12 and vertical 7.
                files[i] = files[i].Replace(fileDirectory + Path.DirectorySeparatorChar, "");
                files[i] = files[i].Replace(".raw", "");
                int underScorePos = files[i].LastIndexOf("_"); // divides horizontal and vertical indexes
                int horizPosition;
                bool positionIsHoriz = Int32.TryParse(files[i].Remove(underScorePos), out horizPosition);
                int vertPosition;
                bool positionIsVert = Int32.TryParse(files[i].Remove(0, underScorePos + 1), out vertPosition);
                // Names whose two parts are not both integers, such as a_7.raw, are ignored when
                // finding the range.
                if (positionIsHoriz && positionIsVert)
                {
                    if (horizPosition < horizMin)
                    {
                        horizMin = horizPosition;
                    }
                    if (horizPosition > horizMax)
                    {
                        horizMax = horizPosition;
                    }
                    if (vertPosition < vertMin)
                    {
                        vertMin = vertPosition;
                    }
                    if (vertPosition > vertMax)
                    {
                        vertMax = vertPosition;
                    }
                }
            }

            // If no name parsed, max stays -1 and min stays Int32.MaxValue, so the count comes out
            // negative and is rejected below. With indices 3 to 7, the count is 5.
            fileCountHoriz = horizMax - horizMin + 1;
            fileCountVert = vertMax - vertMin + 1;
            if ((fileCountHoriz < 1) || (fileCountVert < 1))
            {
                return (false);
            }

            firstHorizPosition = horizMin;
            lastHorizPosition = horizMax;
            firstVertPosition = vertMin;
            lastVertPosition = vertMax;

            // A grid that is a single row or column is rejected, so this reader needs at least two
            // positions on both axes.
            if (fileCountHoriz == 1 || fileCountVert == 1)
            {
                return (false);
            }
            else
            {
                return (true);
            }
        }

        private LoadingErrorEnum ReadHeader()
        {
            // read the header of the first file
            if (!File.Exists(fileName))
            {
                return (LoadingErrorEnum.FileNotFound);
            }
            else
            {
                // read the data from the file
                Int32 headerSize = 2048;
                byte[] header = new byte[headerSize];
                // Only the first 2048 bytes are read. If the file is shorter, the rest of the
                // buffer stays zero, so fields beyond its end read as zero.
                BinaryReader reader = new BinaryReader(File.OpenRead(fileName));
                Int32 bytesRead = reader.Read(header, 0, headerSize);
                reader.Close();

                //verify the header
                if (bytesRead > 0)
                {
                    // The four bytes at offsets 4 to 7 must match fixed values; any other header
                    // is reported as FileNotFound rather than as a separate format error.
                    if ((header[4] != 65) || (header[5] != 49) || (header[6] != 50) || (header[7] != 50))
                    {
                        return (LoadingErrorEnum.FileNotFound);
                    }

                    // verify data type
                    // now read the second byte from file (it is 16 bit unsigned integer
                    ushort channel = Decipher2ushort(header[2], header[3]);
                    // Channel 1 shows a message to the user and returns NoReport. Channels 2 and 3
                    // are accepted, and any other value is treated as not found.
                    if (channel == 1)
                    {
                        MessageForm mf = new MessageForm();
                        mf.MessageText = DictionaryAdv.Languages.GuiResource.MessageNoMonolithSimple;
                        mf.ShowDialog();
                        mf.Dispose();
                        return (LoadingErrorEnum.NoReport);
                    }
                    else if (channel == 2)
                    {
                        DataType = DataSetType.MONOLITH_CFG_ADVANCED;
                    }
                    else if (channel == 3)
                    {
                        DataType = DataSetType.MONOLITH_CFG_ADVANCED;
                    }

                    else
                    {
                        return (LoadingErrorEnum.FileNotFound);
                    }
                }
                else
                {
                    return (LoadingErrorEnum.FileNotFound);
                }
                DataType = DataSetType.MONOLITH_CFG_ADVANCED;

                pixelHorizFromFile = fileCountHoriz;
                pixelVertFromFile = fileCountVert;
                // read step (dist between 2 adjacent pixels in mm 
                float stepHorizFromFile = Decipher2ushort(header[206], header[207]);
                float stepVertFromFile = Decipher2ushort(header[208], header[209]);
                // number of pixels in depth
                pixelDepthFromFile = Decipher2ushort(header[160], header[161]);
                //velocity in air
                ushort velocityFromFile = Decipher2ushort(header[184], header[185]);
                // sampling rate, stored in tenths of MHz
                float samplingRate = header[197] / 10.0F;
                //step from one pixel to the adjacent pixel in mm
                float stepDepthFromFile = velocityFromFile / (2000.0F * samplingRate);

                // size for GL
                originGLX = 0.0F;
                originGLY = 0.0F;
                originGLZ = 0.0F;

                // Each size is step times interval count, and X follows the vertical axis while Z
                // follows the horizontal one: 10 vertical positions 5 apart give 45. The depth
                // step is velocity over 2000 times the sampling rate, so a velocity of 300 and a
                // header byte of 50 (rate 5.0) give 0.03 per sample.
                sizeGLX = stepVertFromFile * (pixelVertFromFile - 1);
                sizeGLY = stepDepthFromFile * (pixelDepthFromFile - 1);
                sizeGLZ = stepHorizFromFile * (pixelHorizFromFile - 1);


                dataBitCount = 10;

                return (LoadingErrorEnum.OK);
            }
        }


        /// <summary>
        /// Little-endian 16-bit read: bytes 0x34 then 0x12 give 0x1234.
        /// </summary>
        private static UInt16 Decipher2ushort(byte b0, byte b1)
        {
            return ((UInt16)(b0 + ((b1 << 8) & 0xff00)));
        }


        private void CheckSizes()
        {
            int pixelDepthLimit_3d;
            int pixelDepthLimit_cube;

            // In full mode, the depth limit is whatever the texture budget leaves after the
            // vertical and horizontal counts, capped at the per-dimension maximum; otherwise it is
            // fixed at 1000. A budget of 64,000,000 with 100 by 200 positions leaves 3200 before
            // the cap.
            if (isFull)
            {
                // get max texture size by division X/Y 
                pixelDepthLimit_3d = this.maxTextureAllSize / pixelVertFromFile / pixelHorizFromFile;
                if (pixelDepthLimit_3d > this.maxTextureDimSize)
                {
                    pixelDepthLimit_3d = this.maxTextureDimSize;
                }
            }
            else
            {
                pixelDepthLimit_3d = 1000;
            }


            if (pixelDepthFromFile > pixelDepthLimit_3d)
            {
                // With 2500 samples and a limit of 1000, scaleFactor is 2.5, pixelDepthLimit is
                // 1000 and scaleDepth is 2.5. scaleDepth is recomputed from the floored limit so
                // that it matches the cell count actually allocated.
                double scaleFactor = pixelDepthFromFile / (double)pixelDepthLimit_3d;
                pixelDepthLimit = (int)Math.Floor(pixelDepthFromFile / scaleFactor);
                scaleDepth = pixelDepthFromFile / (double)pixelDepthLimit;
            }
            else
            {
                pixelDepthLimit = pixelDepthFromFile;
                scaleDepth = 1.0;
            }

            // dimension od data in GL <-> to save RAM
            dimensionGLX = pixelVertFromFile;
            dimensionGLY = pixelDepthLimit;
            dimensionGLZ = pixelHorizFromFile;

            // cubes are procesed the same way - dimension_G?? is not needed because cubes are drawn by dataset's dimensions

            if (isFull)
            {
                // Both branches use the same limit, so the mode does not affect the cubes volume.
                pixelDepthLimit_cube = 100; // for cubes the X dimension is not important (we do not scale it), so we use limit for Y
            }
            else
            {
                pixelDepthLimit_cube = 100;
            }

            if (pixelDepthFromFile > pixelDepthLimit_cube)
            {
                double scaleFactor = pixelDepthFromFile / (double)pixelDepthLimit_cube;
                cubesPixelDepthLimit = (int)Math.Floor(pixelDepthFromFile / scaleFactor);
                cubesScaleDepth = pixelDepthFromFile / (double)cubesPixelDepthLimit;
            }
            else
            {
                cubesPixelDepthLimit = pixelDepthFromFile;
                cubesScaleDepth = 1.0;
            }

            // dimension od cubes in GL <-> to save RAM
            dimensionCubesX = pixelVertFromFile;
            dimensionCubesY = cubesPixelDepthLimit;
            dimensionCubesZ = pixelHorizFromFile;
        }


        private void ReadDataVolume()
        {
            string fileDirectory = System.IO.Path.GetDirectoryName(fileName);

            // allocate memory for data and cubes
            int dataSize = pixelHorizFromFile * pixelVertFromFile * pixelDepthLimit;
            this.dataSet = new UInt16[dataSize];

            int cubesSize = pixelHorizFromFile * pixelVertFromFile * cubesPixelDepthLimit;
            this.cubesSet = new UInt16[cubesSize];

            // read Bscans as several B-scans
            for (int vertPos = 0; vertPos < pixelVertFromFile; vertPos++)
            {
                // Loops run over grid offsets from zero; adding the first index rebuilds names
                // such as 12_7.raw.
                string vertString = Convert.ToString(firstVertPosition + vertPos);
                for (int horizPos = 0; horizPos < pixelHorizFromFile; horizPos++)
                {
                    string horizString = Convert.ToString(firstHorizPosition + horizPos);
                    string actFileName = Path.Combine(fileDirectory, horizString + "_" + vertString + ".raw");

                    // read raw file to data
                    if (File.Exists(actFileName))
                    {
                        ReadOneFile(actFileName, vertPos, horizPos);
                    }

                    // calculate loaded percentage
                    int percent = ((vertPos * fileCountHoriz + (horizPos + 1)) * 100) / (fileCountVert * fileCountHoriz);

                    // raise event
                    if (percent > this.percentLoaded)
                    {
                        RaiseEvent(percent, "");
                    }
                    percentLoaded = percent;
                }
            }
            // Sends a last 100 after the loop, independent of the rise check above.
            RaiseEvent(100, "");
        }

        private void ReadOneFile(string actFileName, int vertInd, int horizInd)
        {
            // Reads pixelDepthFromFile signed 16-bit little-endian samples, one trace per file.
            BinaryReader reader = new BinaryReader(File.OpenRead(actFileName));
            try
            {
                for (int i = 0; i < pixelDepthFromFile; i++)
                {
                    // Maps sample i to a depth cell by rounding i/scaleDepth. With scaleDepth 2.5,
                    // sample 4 goes to cell 2, and sample 2499 rounds to 1000, which the clamp
                    // pulls back to 999.
                    int indexDepth = (int)Math.Floor((float)i / scaleDepth + 0.5);
                    if (indexDepth >= pixelDepthLimit)
                    {
                        indexDepth = pixelDepthLimit - 1;
                    }

                    int indexCubesDepth = (int)Math.Floor((float)i / cubesScaleDepth + 0.5);
                    if (indexCubesDepth >= cubesPixelDepthLimit)
                    {
                        indexCubesDepth = cubesPixelDepthLimit - 1;
                    }

                    // keep the highest value
                    UInt16 newValue = (UInt16)Math.Abs((Int32)reader.ReadInt16());

                    // Layout is horizontal-major, then depth, with the vertical index varying
                    // fastest; one file writes one vertical index at every depth cell of its
                    // horizontal slab.
                    Int32 index = horizInd * pixelDepthLimit * pixelVertFromFile + indexDepth * pixelVertFromFile + vertInd;
                    // When depth is reduced several samples share a cell, and the largest absolute
                    // value wins.
                    if (dataSet[index] < newValue)
                    {
                        dataSet[index] = newValue;
                    }

                    Int32 cubesIndex = horizInd * cubesPixelDepthLimit * pixelVertFromFile + indexCubesDepth * pixelVertFromFile + vertInd;
                    if (cubesSet[cubesIndex] < newValue)
                    {
                        cubesSet[cubesIndex] = newValue;
                    }
                }
            }
            catch
            {
            }
            // A short or unreadable file ends the loop early through the empty catch, and the
            // samples already written stay in place.
            reader.Close();
        }

    }
}
