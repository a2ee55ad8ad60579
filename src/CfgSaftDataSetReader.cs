/*
 * Builds a 3D volume from a grid of raw trace files by running a GPU reconstruction over them and
 * downsampling the result for display. Read fixes the order of the steps. CheckForData finds the
 * index range of horiz_vert.raw files, and ReadHeader takes steps, depth count, velocity and
 * sampling rate from the named file. CheckGPUmemory compares the reconstruction's memory need with
 * the device, and ReadData loads every trace into inputData, flagging each position in inputMap.
 * PerformReconstruction runs on a dedicated worker thread and derives a 16-bit scale, then
 * CompressVolume reduces the result into dataSet and cubesSet by keeping maxima. Progress runs to
 * 50 while loading and to 90 after reconstruction.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using DataSetProcessingOnCUDA;


// read data from Monolith configuration file file.
namespace DataSetLoading
{
    public class CfgSaftDataSetReader : DataSetReader
    {
        /// <summary>
        /// Index range from file names; the first values are added to loop offsets in ReadData to
        /// rebuild each file name.
        /// </summary>
        protected int firstHorizPosition;
        protected int lastHorizPosition;
        protected int firstVertPosition;
        protected int lastVertPosition;

        /// <summary>
        /// Positions per axis counted as max minus min plus one, so gaps in the numbering are
        /// included and their positions stay unflagged in inputMap.
        /// </summary>
        protected int fileCountHoriz;
        protected int fileCountVert;

        protected int pixelHorizFromFile;
        protected int pixelVertFromFile;
        protected int pixelDepthFromFile;

        /// <summary>
        /// Spacing along each axis, read or derived in ReadHeader and passed both to the memory
        /// estimate and to the reconstruction.
        /// </summary>
        protected float stepHorizFromFile;
        protected float stepVertFromFile;
        protected float stepDepthFromFile;

        /// <summary>
        /// Sampling rate is the header byte divided by ten. Velocity is the raw header value,
        /// divided by 1000 only when handed to the reconstruction.
        /// </summary>
        protected float samplingRate;
        protected float materialVelocity;

        /// <summary>
        /// One flag per grid position, true only when its file was read completely. Traces are
        /// stored contiguously, one run of pixelDepthFromFile samples per position.
        /// </summary>
        protected bool[] inputMap;
        protected short[] inputData;

        /// <summary>
        /// Dimensions of the reconstructed volume as reported by the reconstruction object. They
        /// can differ from the input grid, and all later indexing uses them.
        /// </summary>
        private int pixelHorizFromSaft;
        private int pixelVertFromSaft;
        private int pixelDepthFromSaft;

        /// <summary>
        /// Reconstructed values, and the factor that maps their maximum to UInt16.MaxValue.
        /// </summary>
        protected float[] outputData;

        protected float outputScale;

        /// <summary>
        /// Lets ReadHeader report a case the user has already been told about (NoReport) separately
        /// from a missing or invalid file.
        /// </summary>
        enum InternalErrorEnum
        {
            OK,
            FileNotFound,
            NoReport
        }

        /// <summary>
        /// Builds the user-facing text for a numeric error code; used by the memory check and by
        /// the reconstruction.
        /// </summary>
        private string GetGpuErrorMessage(int errorNumber)
        {
            return DictionaryAdv.Languages.GuiResource.MessageGpuSystemError + " (" + DictionaryAdv.Languages.GuiResource.ErrorCode + " " + errorNumber.ToString() + ")";
        }

        public CfgSaftDataSetReader(Int32 maxTextureAllSize, Int32 maxTextureDimSize, string dataFileName, bool isFull) 
            :base(maxTextureAllSize, maxTextureDimSize, dataFileName, isFull)
        {
        }

        /// <summary>
        /// Every failure after the header is returned as NoReport, since the GPU steps have already
        /// shown their own message.
        /// </summary>
        public override LoadingErrorEnum Read()
        {
            if (!CheckForData())
            {
                return (LoadingErrorEnum.FileNotFound);
            }

            InternalErrorEnum headerError = ReadHeader();
            switch (headerError)
            {
                case InternalErrorEnum.FileNotFound:
                    {
                        return LoadingErrorEnum.FileNotFound;
                    }
                case InternalErrorEnum.NoReport:
                    {
                        return LoadingErrorEnum.NoReport;
                    }
                default:
                    {
                        // Memory is checked before any trace is loaded, so an oversized job fails
                        // without reading all the files.
                        if (!CheckGPUmemory())
                        {
                            return (LoadingErrorEnum.NoReport);
                        }
                        else
                        {
                            ReadData();

                            if (!PerformReconstruction())
                            {
                                return (LoadingErrorEnum.NoReport);
                            }

                            // CompressVolume runs only after a successful reconstruction, because
                            // it indexes outputData by the dimensions and scale set there.
                            CompressVolume();
                            return (LoadingErrorEnum.OK);
                        }
                    }
            }
        }

        private bool CheckForData()
        {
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
                // Reduces dir/12_7.raw to 12_7 and splits at the last underscore, giving
                // horizontal 12 and vertical 7; names whose parts are not both integers are
                // skipped.
                files[i] = files[i].Replace(fileDirectory + Path.DirectorySeparatorChar, "");
                files[i] = files[i].Replace(".raw", "");
                int underScorePos = files[i].LastIndexOf("_"); // divides horizontal and vertical indexes
                int horizPosition;
                bool positionIsHoriz = Int32.TryParse(files[i].Remove(underScorePos), out horizPosition);
                int vertPosition;
                bool positionIsVert = Int32.TryParse(files[i].Remove(0, underScorePos + 1), out vertPosition);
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

            // If no name parsed, the counts come out negative and are rejected below. Indices 3 to
            // 7 give 5.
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

            // Only a single position on both axes is rejected. A single row or column of at least
            // two files is accepted, unlike in the raw reader.
            if (fileCountHoriz == 1)
            {
                return (fileCountVert >= 2);
            }
            else
            {
                if (fileCountVert == 1)
                {
                    return (fileCountHoriz >= 2);
                }
                else
                {
                    return (fileCountHoriz >= 2 && fileCountVert >= 2);
                }
            }
        }

        private InternalErrorEnum ReadHeader()
        {
            // read the header of the first file
            if (!File.Exists(fileName))
            {
                return (InternalErrorEnum.FileNotFound);
            }
            else
            {
                // read the data from the file
                Int32 headerSize = 2048;
                byte[] header = new byte[headerSize];
                // At most 2048 bytes are read, and bytes past the end of a short file stay zero.
                BinaryReader reader = new BinaryReader(File.OpenRead(fileName));
                Int32 bytesRead = reader.Read(header, 0, headerSize);
                reader.Close();

                //verify the header
                if (bytesRead > 0)
                {
                    // The bytes at offsets 4 to 7 must match fixed values, or the file is reported
                    // as not found.
                    if ((header[4] != 65) || (header[5] != 49) || (header[6] != 50) || (header[7] != 50))
                    {
                        return (InternalErrorEnum.FileNotFound);
                    }

                    // verify data type
                    // now read the second byte from file (it is 16 bit unsigned integer
                    ushort channel = Decipher2ushort(header[2], header[3]);
                    // Channel 1 shows a message and returns NoReport. Channels 2 and 3 continue,
                    // and other values count as not found.
                    if (channel == 1)
                    {
                        MessageForm mf = new MessageForm();
                        mf.MessageText = DictionaryAdv.Languages.GuiResource.MessageNoMonolithSimple;
                        mf.ShowDialog();
                        mf.Dispose();
                        return (InternalErrorEnum.NoReport);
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
                        return (InternalErrorEnum.FileNotFound);
                    }
                }
                else
                {
                    return (InternalErrorEnum.FileNotFound);
                }

                // Unlike the raw reader, no GL sizes or bit count are set here;
                // PerformReconstruction sets them from the reconstructed dimensions.
                pixelHorizFromFile = fileCountHoriz;
                pixelVertFromFile = fileCountVert;
                // read step (dist between 2 adjacent pixels in mm 
                stepHorizFromFile = Decipher2ushort(header[206], header[207]);
                stepVertFromFile = Decipher2ushort(header[208], header[209]);
                // number of pixels in depth
                pixelDepthFromFile = Decipher2ushort(header[160], header[161]);
                // The depth step below is velocity over 2000 times the sampling rate. A velocity
                // of 300 with a header byte of 50 gives 300 / (2000 * 5.0) = 0.03.
                materialVelocity = Decipher2ushort(header[184], header[185]);
                // sampling rate, stored in tenths of MHz
                samplingRate = header[197] / 10.0F;
                //step from one pixel to the adjacent pixel in mm
                stepDepthFromFile = materialVelocity / (2000.0F * samplingRate);

                // size for GL
                originGLX = 0.0F;
                originGLY = 0.0F;
                originGLZ = 0.0F;

                
                return (InternalErrorEnum.OK);
            }
        }

        /// <summary>
        /// Little-endian 16-bit value: bytes 0x34 and 0x12 give 0x1234.
        /// </summary>
        private static UInt16 Decipher2ushort(byte b0, byte b1)
        {
            return ((UInt16)(b0 + ((b1 << 8) & 0xff00)));
        }

        private bool CheckGPUmemory()
        {
            // check the amount of available GPU memory
            try
            {
                UInt64 memorySize = Memory.GetMemorySize();
                // The depth extent passed is step times (samples - 1), the same figure later used
                // to construct the reconstruction, so the estimate covers the same job.
                UInt64 neededSize = A1220Monolith.GetNeededMemorySize(this.pixelHorizFromFile, this.pixelVertFromFile, this.stepHorizFromFile, this.stepVertFromFile, this.pixelDepthFromFile, this.stepDepthFromFile * (this.pixelDepthFromFile - 1));
                // The comparison is strict, so memory exactly equal to the need is treated as too
                // little.
                if (memorySize > neededSize)
                {
                    return true;
                }
                else
                {
                    MessageForm mf = new MessageForm();
                    mf.MessageText = GetGpuErrorMessage(1985);
                    mf.ShowDialog();
                    mf.Dispose();
                    return (false);
                }
            }
            catch (Exception exc)
            {
                Trace.TraceError(exc.ToString());
                int code;
                // Exact type match: only CudaErrorException itself supplies its own code, and any
                // other exception, subclasses included, gets the fixed fallback code.
                if (exc.GetType() == typeof(CudaErrorException))
                {
                    code = ((CudaErrorException)exc).ErrorNumber;
                }
                else
                {
                    code = 454;
                }

                MessageForm mf = new MessageForm();
                mf.MessageText = GetGpuErrorMessage(code);
                mf.ShowDialog();
                mf.Dispose();
                return false;
            }
        }

        /// <summary>
        /// The whole input is one array of horiz*vert*depth shorts, so its size follows the full
        /// grid even where files are missing.
        /// </summary>
        public void ReadData()
        {
            string fileDirectory = System.IO.Path.GetDirectoryName(fileName);

            inputMap = new bool[pixelHorizFromFile * pixelVertFromFile];
            inputData = new short[pixelHorizFromFile * pixelVertFromFile * pixelDepthFromFile];

            // read B-scans as several B-scans
            for (int vertPos = 0; vertPos < pixelVertFromFile; vertPos++)
            {
                string vertString = Convert.ToString(firstVertPosition + vertPos);
                for (int horizPos = 0; horizPos < pixelHorizFromFile; horizPos++)
                {
                    string horizString = Convert.ToString(firstHorizPosition + horizPos);
                    string actFileName = Path.Combine(fileDirectory, horizString + "_" + vertString + ".raw");

                    // read raw file to inputData
                    if (File.Exists(actFileName))
                    {
                        ReadOneFile(actFileName, vertPos, horizPos);
                    }

                    // calculate loaded percentage
                    int percent = ((vertPos * fileCountHoriz + (horizPos + 1)) * 50) / (fileCountVert * fileCountHoriz);

                    // raise event
                    if (percent > this.percentLoaded)
                    {
                        RaiseEvent(percent, DictionaryAdv.Languages.GuiResource.DataLoading);
                    }
                    percentLoaded = percent;
                }
            }
        }

        private void ReadOneFile(string actFileName, int vertInd, int horizInd)
        {
            BinaryReader reader = new BinaryReader(File.OpenRead(actFileName));
            try
            {
                for (int timePos = 0; timePos < pixelDepthFromFile; timePos++)
                {
                    // The trace for position (h, v) starts at (h*pixelVert + v)*depth. With h 2, v
                    // 3, 10 vertical positions and 500 samples, it starts at 11500.
                    inputData[(horizInd * pixelVertFromFile + vertInd) * pixelDepthFromFile + timePos] = reader.ReadInt16();
                }

                // Set only after every sample was read. A short file leaves its partial samples in
                // inputData, but its flag stays false.
                inputMap[horizInd * pixelVertFromFile + vertInd] = true;
            }
            catch
            {
                // when error, the map data remains false;
            }
            reader.Close();
        }

        private bool PerformReconstruction()
        {
            // Reports 50 before the long GPU work, matching the highest value loading can reach.
            RaiseEvent(50, DictionaryAdv.Languages.GuiResource.DataReconstruction);

            // Every call touching the reconstruction object runs on this one worker thread.
            // Execute rethrows their exceptions here, so the catch below handles them.
            CudaSingleThreadWorker cudaWorker = new CudaSingleThreadWorker(ThreadPriority.Normal);
            float stepGL, maxOutputValue;
            object locker;

            try
            {
                locker = new object();
                A1220Monolith saft = null;
                lock (locker)
                {
                    cudaWorker.Execute(() =>
                    {
                        // Grid sizes, steps, depth count and depth extent are the same values
                        // given to the memory estimate; velocity is passed divided by 1000.
                        saft = new A1220Monolith(this.pixelHorizFromFile, this.pixelVertFromFile, stepHorizFromFile, stepVertFromFile, 
                                                                                this.pixelDepthFromFile, materialVelocity / 1000F, 
                                                                                    this.samplingRate, this.stepDepthFromFile * (this.pixelDepthFromFile - 1));
                    });
                }

                // Execute blocks until the lambda has run, so saft has been set when these lines
                // are reached.
                this.pixelHorizFromSaft = saft.ResultSizeX;
                // Axis mapping: ResultSizeX is horizontal, ResultSizeY is depth and SliceCount is
                // vertical.
                this.pixelDepthFromSaft = saft.ResultSizeY;
                this.pixelVertFromSaft = saft.SliceCount;

                lock (locker)
                {
                    cudaWorker.Execute(() =>
                    {
                        // The count of true flags tells the reconstruction how many traces are
                        // valid.
                        outputData = saft.CalculateSaftRaw(inputData, inputMap, (from l in inputMap where l select l).Count());
                    });
                }

                lock (locker)
                {
                    cudaWorker.Execute(() =>
                    {
                        // The reconstruction object is disposed on the worker thread, as it was
                        // constructed, before the worker itself is shut down.
                        saft.Dispose();
                        GC.SuppressFinalize(this);
                    });
                }
                // The worker is disposed on both the success path and the failure path.
                cudaWorker.Dispose();
            }
            catch (Exception exc)
            {
                Trace.TraceError(exc.ToString());
                cudaWorker.Dispose();
                int code;
                // Same code selection as in CheckGPUmemory, with its own fallback value.
                if (exc.GetType() == typeof(CudaErrorException))
                {
                    code = ((CudaErrorException)exc).ErrorNumber;
                }
                else
                {
                    code = 953;
                }

                MessageForm mf = new MessageForm();
                mf.MessageText = GetGpuErrorMessage(code);
                mf.ShowDialog();
                mf.Dispose();
                return false;
            }

            // A null result without an exception is still a failure and gets its own code.
            if (this.outputData == null)
            {
                MessageForm mf = new MessageForm();
                mf.MessageText = GetGpuErrorMessage(5333);
                mf.ShowDialog();
                mf.Dispose();
                return (false);
            }

            // GL sizes use a fixed step of 5 per cell rather than the file's steps, so 101 slices
            // give 500.
            stepGL = 5;
            sizeGLX = stepGL * (pixelVertFromSaft - 1);
            sizeGLY = stepGL * (pixelDepthFromSaft - 1);
            sizeGLZ = stepGL * (pixelHorizFromSaft - 1);

            // used for scaling the dataSet values to the data type range (0.. 2^16 -1)
            maxOutputValue = 0.0F;
            // The loop bound is vert*horiz*depth of the reconstructed size. A maximum of 2.5 gives
            // outputScale 65535/2.5 = 26214.
            for (int i = 0; i < pixelVertFromSaft * pixelHorizFromSaft * pixelDepthFromSaft; i++)
            {
                if (maxOutputValue < outputData[i])
                {
                    maxOutputValue = outputData[i];
                }
            }

            outputScale = UInt16.MaxValue / maxOutputValue;

            this.dataBitCount = 16;

            RaiseEvent(90, "");

            return true;
        }

        /// <summary>
        /// Derives two target grids from the reconstructed size: one within the texture budget for
        /// dataSet and a much smaller one for cubesSet. It then maps every reconstructed voxel to a
        /// cell in each and keeps the largest scaled value per cell.
        /// </summary>
        private void CompressVolume()
        {
            int reconstructedVolumeSize = this.pixelHorizFromSaft * this.pixelVertFromSaft * this.pixelDepthFromSaft;

            // ---- DataSet subsampling ----
            // target resolution
            double getScale = reconstructedVolumeSize / (double)(this.isFull ? this.maxTextureAllSize  :  10 * 1000 * 1000);   //> 10 MVoxel or MaxTextureSize
            getScale = Math.Pow(getScale, 1.0 / 3.0);

            Int32 pixelHorizLimit = Math.Min(this.maxTextureDimSize, (int)((double)this.pixelHorizFromSaft / getScale));
            Int32 pixelVertLimit = Math.Min(this.maxTextureDimSize, (int)((double)this.pixelVertFromSaft / getScale));
            Int32 pixelDepthLimit = Math.Min(this.maxTextureDimSize, (int)((double)this.pixelDepthFromSaft / getScale));

            int pixelHorizLimit2;
            double scaleHoriz;
            if (this.pixelHorizFromSaft > pixelHorizLimit)
            {
                // The scale is recomputed from the floored limit so that it matches the cell count
                // actually allocated; 400 over 200 gives 2 both times.
                scaleHoriz = (double)this.pixelHorizFromSaft / (double)pixelHorizLimit;
                pixelHorizLimit2 = (int)Math.Floor(this.pixelHorizFromSaft / scaleHoriz);
                scaleHoriz = (double)this.pixelHorizFromSaft / (double)pixelHorizLimit2;
            }
            else
            {
                pixelHorizLimit2 = this.pixelHorizFromSaft;
                scaleHoriz = 1.0;
            }

            int pixelVertLimit2;
            double scaleVert;
            if (this.pixelVertFromSaft > pixelVertLimit)
            {
                scaleVert = (double)this.pixelVertFromSaft / (double)pixelVertLimit;
                pixelVertLimit2 = (int)Math.Floor(this.pixelVertFromSaft / scaleVert);
                scaleVert = (double)this.pixelVertFromSaft / (double)pixelVertLimit2;
            }
            else
            {
                pixelVertLimit2 = this.pixelVertFromSaft;
                scaleVert = 1.0;
            }

            int pixelDepthLimit2;
            double scaleDepth;
            if (this.pixelDepthFromSaft > pixelDepthLimit)
            {
                scaleDepth = (double)this.pixelDepthFromSaft / (double)pixelDepthLimit;
                pixelDepthLimit2 = (int)Math.Floor(this.pixelDepthFromSaft / scaleDepth);
                scaleDepth = (double)this.pixelDepthFromSaft / (double)pixelDepthLimit2; // in case original steps are equal raising from small numbers error is too big
            }
            else
            {
                pixelDepthLimit2 = this.pixelDepthFromSaft;
                scaleDepth = 1.0;
            }

            // dimension od data in GL <-> to save RAM
            this.dimensionGLX = pixelVertLimit2;
            this.dimensionGLY = pixelDepthLimit2;
            this.dimensionGLZ = pixelHorizLimit2;

            // Cubes use a fixed budget of 100,000 voxels with no texture cap. The 80,000,000
            // example gives ratio 800 and factor about 9.28, hence 43, 43 and 53 cells.
            getScale = reconstructedVolumeSize / 100000.0; // target resolution
            getScale = Math.Pow(getScale, 1 / 3.0);

            pixelHorizLimit = (int)((double)this.pixelHorizFromSaft / getScale);
            pixelVertLimit = (int)((double)this.pixelVertFromSaft / getScale);
            pixelDepthLimit = (int)((double)this.pixelDepthFromSaft / getScale);

            int cubesPixelHorizLimit;
            double cubesScaleHoriz;
            if (this.pixelHorizFromSaft > pixelHorizLimit)
            {
                cubesScaleHoriz = (double)this.pixelHorizFromSaft / (double)pixelHorizLimit;
                cubesPixelHorizLimit = (int)Math.Floor(this.pixelHorizFromSaft / cubesScaleHoriz);
                cubesScaleHoriz = (double)this.pixelHorizFromSaft / (double)cubesPixelHorizLimit; // in case original steps are equal raising from small numbers error is too big
            }
            else
            {
                cubesPixelHorizLimit = this.pixelHorizFromSaft;
                cubesScaleHoriz = 1.0;
            }

            int cubesPixelVertLimit;
            double cubesScaleVert;
            if (this.pixelVertFromSaft > pixelVertLimit)
            {
                cubesScaleVert = (double)this.pixelVertFromSaft / (double)pixelVertLimit;
                cubesPixelVertLimit = (int)Math.Floor(this.pixelVertFromSaft / cubesScaleVert);
                cubesScaleVert = (double)this.pixelVertFromSaft / (double)cubesPixelVertLimit; // in case original steps are equal raising from small numbers error is too big
            }
            else
            {
                cubesPixelVertLimit = this.pixelVertFromSaft;
                cubesScaleVert = 1.0;
            }

            int cubesPixelDepthLimit;
            double cubesScaleDepth;
            if (this.pixelDepthFromSaft > pixelDepthLimit)
            {
                cubesScaleDepth = (double)this.pixelDepthFromSaft / (double)pixelDepthLimit;
                cubesPixelDepthLimit = (int)Math.Floor(this.pixelDepthFromSaft / cubesScaleDepth);
                cubesScaleDepth = (double)this.pixelDepthFromSaft / (double)cubesPixelDepthLimit; // in case original steps are equal raising from small numbers error is too big
            }
            else
            {
                cubesPixelDepthLimit = this.pixelDepthFromSaft;
                cubesScaleDepth = 1.0;
            }
            // dimension od cubes in GL <-> to save RAM
            this.dimensionCubesX = cubesPixelVertLimit;
            this.dimensionCubesY = cubesPixelDepthLimit;
            this.dimensionCubesZ = cubesPixelHorizLimit;

            // Both arrays start at zero, which the keep-the-maximum updates below rely on.
            int dataSetVolumeSize = pixelHorizLimit2 * pixelVertLimit2 * pixelDepthLimit2;
            this.dataSet = new UInt16[dataSetVolumeSize];

            int cubesSetVolumeSize = cubesPixelHorizLimit * cubesPixelVertLimit * cubesPixelDepthLimit;
            this.cubesSet = new UInt16[cubesSetVolumeSize];


            // for each vertical position
            for (int vertPos = 0; vertPos < this.pixelVertFromSaft; vertPos++)
            {
                // A source index maps to round(index / scale), clamped to the last cell. With
                // scale 2, index 399 gives 199.5 + 0.5 = 200, which is clamped to 199.
                int vertPosNewLimit = Math.Min((int)Math.Floor((float)vertPos / scaleVert + 0.5), pixelVertLimit2 - 1);
                int cubesVertPosNewLimit = Math.Min((int)Math.Floor((float)vertPos / cubesScaleVert + 0.5), cubesPixelVertLimit - 1);

                // for each horizontal position
                for (int horizPos = 0; horizPos < this.pixelHorizFromSaft; horizPos++)
                {
                    int horizPosNewLimit = Math.Min((int)Math.Floor((float)horizPos / scaleHoriz + 0.5), pixelHorizLimit2 - 1);
                    int cubesHorizPosNewLimit = Math.Min((int)Math.Floor((float)horizPos / cubesScaleHoriz + 0.5), cubesPixelHorizLimit - 1);

                    // in all depth positions
                    for (int timePos = 0; timePos < this.pixelDepthFromSaft; timePos++)
                    {
                        // keep the index within the target size
                        int timePosNewLimit = Math.Min((int)Math.Floor((float)timePos / scaleDepth + 0.5), pixelDepthLimit2 - 1);
                        int cubesTimePosNewLimit = Math.Min((int)Math.Floor((float)timePos / cubesScaleDepth + 0.5), cubesPixelDepthLimit - 1);

                        // outputData is indexed vertical-major, then horizontal, then depth, while
                        // dataSet and cubesSet use horizontal-major, then depth, with vertical
                        // varying fastest.
                        float singlePointValue = this.outputData[(vertPos * this.pixelHorizFromSaft + horizPos) * this.pixelDepthFromSaft + timePos] * this.outputScale;
                        // The scaled value is clamped before the cast so it never exceeds the
                        // UInt16 range.
                        if (singlePointValue > UInt16.MaxValue)
                        {
                            singlePointValue = UInt16.MaxValue;
                        }

                        // Keeps the largest value among all source voxels that land in a cell; the
                        // same rule applies to cubesSet below.
                        int dataSetActInd = horizPosNewLimit * pixelDepthLimit2 * pixelVertLimit2 + timePosNewLimit * pixelVertLimit2 + vertPosNewLimit;
                        if (this.dataSet[dataSetActInd] < (UInt16)singlePointValue)
                        {
                            this.dataSet[dataSetActInd] = (UInt16)singlePointValue;
                        }

                        int cubesSetActInd = cubesHorizPosNewLimit * cubesPixelDepthLimit * cubesPixelVertLimit + cubesTimePosNewLimit * cubesPixelVertLimit + cubesVertPosNewLimit;
                        if (this.cubesSet[cubesSetActInd] < (UInt16)singlePointValue)
                        {
                            this.cubesSet[cubesSetActInd] = (UInt16)singlePointValue;
                        }
                    }
                }
            }
        }




    }
}
