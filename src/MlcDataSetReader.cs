using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

namespace DataSetLoading
{
    //Считывает набор данных, получаемый с установки Mirallite
    public class MlcDataSetReader: DataSetReader
    {
        //поля, длясчитывания метафайла
        protected int firstHorizPosition;
        protected int lastHorizPosition;
        protected int firstVertPosition;
        protected int lastVertPosition;
        protected int fileCountHoriz;    //в каждом направлении
        protected int fileCountVert;

        protected bool oneSlice;
        protected bool oneFile;

        //параметры кадра
        protected int frameWidth_px;
        protected int frameHeight_px;

        //суммарные размеры данных, будут заданы ридером
        protected int pixelHorizFromFile;
        protected int pixelVertFromFile;
        protected int pixelDepthFromFile;

        //шаг между пикселями кадра по вертикальному и горизонтальному направлениям
        protected double stepHorizFromFile;
        protected double stepVertFromFile;
        protected double stepDepthFromFile;

        //смещение между соседними кадрами, в пикселах
        protected double frameStep_px;

        //ограничения на размеры данных для основного(кроме реальных размеров данных)
        private int pixelHorizLimit;
        private int pixelDepthLimit;

        //масштабные коэффициенты для определения природы пикселов основного набора данных
        private double scaleHoriz;
        private double scaleDepth;

        //ограничения на размеры данных для кубиков
        private int cubesPixelHorizLimit;
        private int cubesPixelDepthLimit;

        //масштабные коэффициенты для определения природы пикселов набора данных кубиков
        private double cubesScaleHoriz;
        private double cubesScaleDepth;

        private bool edgeZero = true;
        private bool centerZero = true;

        //конструктор
        public MlcDataSetReader(int maxTextureAllSize, int maxTextureDimSize, string dataFileName, bool isFull, bool edgeZero, bool centerZero):
            base(maxTextureAllSize, maxTextureDimSize, dataFileName, isFull)
        {
            DataType = DataSetType.MIRALITE_MLC;
            this.edgeZero = edgeZero;
            this.centerZero = centerZero;
            
        }

        

        public override LoadingErrorEnum Read()
        {
            // Validation runs before ReadParameters, because ReadParameters reads fileCountHoriz
            // and oneSlice, which are set only here.
            if (!CheckForData()) return LoadingErrorEnum.FileNotFound;
            if (!ReadParameters()) return LoadingErrorEnum.FileNotFound;

            // CheckSizes has to run before either reader, because it sets the limits and scales
            // used to size and index dataSet and cubesSet.
            CheckSizes();
            if (oneFile) ReadFrame();
            else ReadDataVolume();

            return LoadingErrorEnum.OK;
        }


        //Считывание данных с диска
        //проверка наличия данных
        private bool CheckForData()
        {
            string[] fileLines = File.ReadAllLines(fileName); //встроенная команда - читает в массив строк
            if (fileLines == null || fileLines.Length < 2) return false;

            // A metafile whose second line is exactly "Type:BSCAN" is a single frame read from the
            // one .vwr file beside it, so the directory scan is skipped.
            if (fileLines[1] == "Type:BSCAN") 
            {
                //один frame
                fileCountHoriz = 1;
                fileCountVert = 1;

                oneSlice = true;
                oneFile = true;

                return true; 
            }
            
            //поиск фалйов файлов с данными
            string dirName = Path.GetDirectoryName(fileName);
            // The file name pattern is "<horiz>-<vert>.vwr". The minimum and maximum of each
            // coordinate define the grid, and gaps in the grid are allowed.
            string[] allFiles = Directory.GetFiles(dirName, "*-*.vwr");
            if (allFiles.Length == 0) return false;

            int horizMin = Int32.MaxValue;
            int horizMax = -1;

            int vertMin = Int32.MaxValue;
            int vertMax = -1;

            //вычленяем координаты, с их помощью считаем максимулы и минимумы
            for (int i = 0; i < allFiles.Length; i++)
            {
                
                // This strips the directory and extension, leaving "<horiz>-<vert>". The last dash
                // is the separator, so a negative first coordinate such as "-3-5" still parses as
                // -3 and 5.
                allFiles[i] = allFiles[i].Replace(dirName + Path.DirectorySeparatorChar, "");
                allFiles[i] = allFiles[i].Replace(".vwr", "");
                allFiles[i] = allFiles[i].Replace(".VWR", "");

                int dashPos = allFiles[i].LastIndexOf("-");    //позиция разделяющего дефиса
                
                int coord1; //первая координата 
                bool isParsed1 = Int32.TryParse(allFiles[i].Remove(dashPos), out coord1);
                
                int coord2; //вторая координата
                bool isParsed2 = Int32.TryParse(allFiles[i].Remove(0, dashPos + 1), out coord2);

                // Names that do not parse are ignored. If none parse, horizMax stays -1 and the
                // counts come out negative, so the check below rejects the set.
                if (isParsed1 && isParsed2)
                {
                    if (coord1 < horizMin) horizMin = coord1;
                    if (coord1 > horizMax) horizMax = coord1;

                    if (coord2 < vertMin) vertMin = coord2;
                    if (coord2 > vertMax) vertMax = coord2;

                }
            }
            
            // Example: files 3-0 through 7-2 give fileCountHoriz = 5 and fileCountVert = 3.
            fileCountHoriz = horizMax - horizMin + 1;
            fileCountVert = vertMax - vertMin + 1;
            if (fileCountHoriz < 1 || fileCountVert < 1) return false;
            else
            {
                firstHorizPosition = horizMin;
                lastHorizPosition = horizMax;
                firstVertPosition = vertMin;
                lastVertPosition = vertMax;

                //проверка на однумерность
                oneSlice = fileCountVert == 1;
                return true;
            }
        }

      
        //считывание параметров
        private bool ReadParameters()
        {
            // The .par file name is built from the metafile name. The extension swap is
            // case-sensitive, so only ".mlc" and ".MLC" are handled.
            string parFile = fileName.Replace(".mlc", ".par");
            parFile = parFile.Replace(".MLC", ".PAR");
            if (!File.Exists(parFile)) return false;

            //int - число вертикальных линеек матрицы (перпендикулярно направлению перемещения фантома)
            //int - расстояние между линейками матрицы, мм
            //float - шаг (в мм) перемещения фантома между двумя его последовательными позициями
            //int - шаг (в мм) по вертикали между двумя последовательными элементами в одной вертикальной линейке матрицы
            //int - глубина в мм
            //int - ширина в мм
            //int - цодичество пикселов кадра по вертикали
            //int - количество пикселов в кадре по горизонтали

            //чтение всего файла
            string[] fileLines = File.ReadAllLines(parFile);
            if (fileLines == null || fileLines.Length == 0) return false;

            // Any key that is missing or does not parse yields -1, and that -1 goes into the
            // arithmetic below unchecked.
            int vertLines = ParseParameters(fileLines, "35:");      //вертикальные линейки матрицы
            // This is the total span across the lines. Example: 5 lines spaced 10 mm apart give 40
            // mm.
            float vertDistBetweenLines = (float)ParseParameters(fileLines, "36:") * (vertLines - 1);   //расстояние между линейками
            float frameStep_mm = ParseFloatParameters(fileLines, "20:"); //смещение между соседними кадрами, в мм
            stepVertFromFile = ParseParameters(fileLines, "21:");
            int frameWidth_mm = ParseParameters(fileLines, "63:");  //ширина и глубина кадра и количество пикселов в нем
            int frameHeight_mm = ParseParameters(fileLines, "64:");
            frameWidth_px = ParseParameters(fileLines, "65:");      //размеры кадра в пикселах
            frameHeight_px = ParseParameters(fileLines, "66:");

            // A single slice has no real vertical step. The tiny value keeps sizeGLX close to zero
            // for the two duplicated layers.
            if (oneSlice) stepVertFromFile = 0.0001;
            //cчитает шаг пикселов по вертикали и горизонтали
            stepHorizFromFile = (double)frameWidth_mm / (double)(frameWidth_px - 1);
            stepDepthFromFile = (double)frameHeight_mm / (double)(frameHeight_px - 1);

            //перемещение в пикселах
            frameStep_px = fileCountHoriz > 1? ((double)frameStep_mm / stepHorizFromFile) : 0.0;

            //общее количество пикселов
            pixelHorizFromFile = (int)(frameStep_px * (fileCountHoriz - 1)) + frameWidth_px;
            // A single slice is stored as two identical layers, so the volume always has at least
            // two samples on this axis.
            pixelVertFromFile = oneSlice ? 2 : fileCountVert;
            pixelDepthFromFile = frameHeight_px;

            //данные о физических размерах для 3d окна
            originGLX = 0;  
            originGLY = 0;
            originGLZ = edgeZero ? 0.0f : -(frameWidth_mm / 2.0f) + (centerZero ? 0.0f : (vertDistBetweenLines / 2.0f));
            
            sizeGLX = (float)stepVertFromFile * (pixelVertFromFile - 1);    
            sizeGLY = (float)frameHeight_mm;
            sizeGLZ = (float)((fileCountHoriz - 1) * frameStep_mm + frameWidth_mm);

            // This file gives no bit depth, so -1 is stored.
            dataBitCount = -1;

            return true;
        }
        
        //Поиск интересующих параметров в файле *.par
        protected int ParseParameters(string[] parLines, string indStr)
        {
            // Only the first line whose first three characters equal the key is used. Keys are
            // expected to be two digits followed by a colon.
            string resStr = parLines.FirstOrDefault(s => s.Length >= 3 && s.Substring(0, 3) == indStr);
            if (resStr == null) return -1;

            resStr = resStr.Replace(indStr, "");
            int res;
            if (Int32.TryParse(resStr, out res)) return res;
            else return -1;
        }

        //the same search for a fractional value, such as the frame step
        protected float ParseFloatParameters(string[] parLines, string indStr)
        {
            string resStr = parLines.FirstOrDefault(s => s.Length >= 3 && s.Substring(0, 3) == indStr);
            if (resStr == null) return -1;

            resStr = resStr.Replace(indStr, "");
            float res;
            if (Single.TryParse(resStr, NumberStyles.Float, CultureInfo.InvariantCulture, out res)) return res;
            else return -1;
        }


        //установка размеров текстуры
        private void CheckSizes()
        {
            int pixelHorizLimit_3d;
            int pixelDepthLimit_3d;

            //размер основного набора данных
            if (isFull)
            {
                // In full mode the total texture budget is split across the vertical layers, and
                // the result is a square side. Example: 16,000,000 / 4 = 4,000,000, whose square
                // root is 2000, capped at maxTextureDimSize.
                int size_texture = (int)Math.Floor(Math.Sqrt(maxTextureAllSize / pixelVertFromFile));
                if (size_texture > maxTextureDimSize) size_texture = maxTextureDimSize;
                pixelHorizLimit_3d = size_texture;
                pixelDepthLimit_3d = size_texture;
            }
            else
            {
                pixelHorizLimit_3d = 500;
                pixelDepthLimit_3d = 500;
            }

            //ограничить указанные размеры
            if (pixelHorizFromFile > pixelHorizLimit_3d)
            {
                // floor(n / (n / limit)) can come out as limit - 1 because of rounding. The scale
                // is then recomputed from the integer result, so that index / scale always stays
                // below the limit.
                double scaleFactor = (double)pixelHorizFromFile / (double)pixelHorizLimit_3d;
                this.pixelHorizLimit = (int)Math.Floor(pixelHorizFromFile / scaleFactor);
                this.scaleHoriz = (double)pixelHorizFromFile / (double)this.pixelHorizLimit;
            }
            else
            {
                this.pixelHorizLimit = pixelHorizFromFile;
                this.scaleHoriz = 1.0;
            }
            if (pixelDepthFromFile > pixelDepthLimit_3d)
            {
                double scaleFactor = (double)pixelDepthFromFile / (double)pixelDepthLimit_3d;
                this.pixelDepthLimit = (int)Math.Floor(pixelDepthFromFile / scaleFactor);
                this.scaleDepth = (double)pixelDepthFromFile / (double)this.pixelDepthLimit;
            }
            else
            {
                this.pixelDepthLimit = pixelDepthFromFile;
                this.scaleDepth = 1.0;
            }

            //текстурные размеры будут уже
            dimensionGLX = pixelVertFromFile;
            dimensionGLY = pixelDepthLimit;
            dimensionGLZ = pixelHorizLimit;

            //размеры набора данных кубиков
            int pixelHorizLimit_cube = 100;
            int pixelDepthLimit_cube = 100;

            //ограничить указанные размеры
            if (pixelHorizFromFile > pixelHorizLimit_cube)
            {
                double scaleFactor = (double)pixelHorizFromFile / (double)pixelHorizLimit_cube;
                this.cubesPixelHorizLimit = (int)Math.Floor(pixelHorizFromFile / scaleFactor);
                this.cubesScaleHoriz = (double)pixelHorizFromFile / (double)this.cubesPixelHorizLimit;
            }
            else
            {
                this.cubesPixelHorizLimit = pixelHorizFromFile;
                this.cubesScaleHoriz = 1.0;
            }
            if (pixelDepthFromFile > pixelDepthLimit_cube)
            {
                double scaleFactor = (double)pixelDepthFromFile / (double)pixelDepthLimit_cube;
                this.cubesPixelDepthLimit = (int)Math.Floor(pixelDepthFromFile / scaleFactor);
                this.cubesScaleDepth = (double)pixelDepthFromFile / (double)this.cubesPixelDepthLimit;
            }
            else
            {
                this.cubesPixelDepthLimit = pixelDepthFromFile;
                this.cubesScaleDepth = 1.0;
            }

            //размеры наборов данных кубиков
            dimensionCubesX = pixelVertFromFile;
            dimensionCubesY = cubesPixelDepthLimit;
            dimensionCubesZ = cubesPixelHorizLimit;
        }


        //считывание - одиночный срез
        private void ReadFrame()
        {
            //считать размерность набора данных
            int pixelCount = pixelHorizLimit * pixelDepthLimit * pixelVertFromFile;
            this.dataSet = new UInt16[pixelCount];

            int cubesPixelCount = cubesPixelHorizLimit * cubesPixelDepthLimit * pixelVertFromFile;
            cubesSet = new UInt16[cubesPixelCount];

            string binFile = fileName.Replace(".mlc", ".vwr");
            binFile = binFile.Replace(".MLC", ".VWR");
            // If the .vwr file is missing, the arrays stay all zero and the load is still reported
            // as complete.
            if (File.Exists(binFile)) ReadOneFileOneSlice(binFile, 0);

            //сообщить, что данные считаны
            RaiseEvent(100, "");
        }

        //считывание - объёмные данные
        private void ReadDataVolume()
        {
            //получить путь к файлам, как он получился из каталога с метафайлом + Path.DirectorySeparatorChar
            string filesDir = Path.GetDirectoryName(fileName) + Path.DirectorySeparatorChar;
                      
            //считать размерность набора данных
            int pixelCount = pixelHorizLimit * pixelDepthLimit * pixelVertFromFile;
            this.dataSet = new UInt16[pixelCount];

            int cubesPixelCount = cubesPixelHorizLimit * cubesPixelDepthLimit * pixelVertFromFile;
            cubesSet = new UInt16[cubesPixelCount];


            //для каждого вертикального значения считываются все файлы горизонтальных значений
            for (int vertPos = firstVertPosition; vertPos <= lastVertPosition; vertPos++)
            {
                
                string verticalName = "-" + Convert.ToString(vertPos);   //имя вертикальной координаты
                for (int horizPos = firstHorizPosition; horizPos <= lastHorizPosition; horizPos++)
                {
                    //имя файла, имя - суть горизонтальная позиция
                    string fileNameHoriz = Convert.ToString(horizPos);
                    string fileNamePart = filesDir + fileNameHoriz + verticalName + ".vwr";
                    //это не номер выводимого пиксела! Здесь откуда горизонтальная позиция на диске
                    int horizOffset = (int)(frameStep_px * (horizPos - firstHorizPosition));
                    if (horizOffset < 0) horizOffset = 0;

                    // Missing grid files leave zeros, but they still count toward progress.
                    if (File.Exists(fileNamePart))
                    {
                        if (oneSlice) ReadOneFileOneSlice(fileNamePart, horizOffset);
                        else ReadOneFile(fileNamePart, vertPos - firstVertPosition, horizOffset);
                    }

                    // The percentage counts grid cells processed in row order. Example: a 5 x 3
                    // grid after its 8th cell gives 8 * 100 / 15 = 53.
                    int percent = ((vertPos - firstVertPosition) * fileCountHoriz + horizPos - firstHorizPosition + 1) * 100 / (fileCountVert * fileCountHoriz);
                    if (percent > percentLoaded) RaiseEvent(percent, "");
                    percentLoaded = percent;
                }
            }

            //сообщить, что данные считаны
            RaiseEvent(100, "");

        }


        //считывается один файл
        private void ReadOneFile(string binFile, int vertOffset, int horizOffset)
        {
            BinaryReader br = new BinaryReader(File.OpenRead(binFile));
            try
            {
                for (int j = 0; j < frameHeight_px; j++)
                {
                    //это не номер выводимого пиксела! Здесь - куда горизонтальная позиция на диске
                    int depthProc = (int)Math.Floor((float)j / scaleDepth + 0.5);
                    if (depthProc >= pixelDepthLimit) depthProc = pixelDepthLimit - 1;

                    int cubesDepthProc = (int)Math.Floor((float)j / cubesScaleDepth + 0.5);
                    if (cubesDepthProc >= cubesPixelDepthLimit) cubesDepthProc = cubesPixelDepthLimit - 1;

                    for (int k = 0; k < frameWidth_px; k++)
                    {
                        //считать координату горизонтального пиксела на диске
                        int horizPos = horizOffset + k;
                        //обработать ее, чтобы она получила значения выводимого пиксела
                        horizPos = (int)Math.Floor((float)horizPos / scaleHoriz + 0.5);
                        if (horizPos >= pixelHorizLimit) horizPos = pixelHorizLimit - 1;

                        int cubesHorizPos = horizOffset + k;
                        cubesHorizPos = (int)Math.Floor((float)cubesHorizPos / cubesScaleHoriz + 0.5);
                        if (cubesHorizPos >= cubesPixelHorizLimit) cubesHorizPos = cubesPixelHorizLimit - 1;

                        //прочитать пиксел
                        UInt16 val = (UInt16)br.ReadUInt32();

                        //записать его в набор данных
                        int newPos = horizPos * pixelDepthLimit * pixelVertFromFile + depthProc * pixelVertFromFile + vertOffset;
                        // Keeping the maximum merges the overlapping frames and the downsampled
                        // pixels, so the brightest value wins. This relies on the arrays starting
                        // at zero.
                        if (dataSet[newPos] < val) dataSet[newPos] = val;

                        int newCubesPos = cubesHorizPos * cubesPixelDepthLimit * pixelVertFromFile + cubesDepthProc * pixelVertFromFile + vertOffset;
                        if (cubesSet[newCubesPos] < val) cubesSet[newCubesPos] = val;
                    }
                }
            }
            catch
            {
            }
            br.Close();
        }

        //считывает одиночный файл 
        private void ReadOneFileOneSlice(string binFile, int horizOffset)
        {
            BinaryReader br = new BinaryReader(File.OpenRead(binFile));
            
            try
            {
                for (int j = 0; j < frameHeight_px; j++)
                {

                    //это не номер выводимого пиксела! Здесь - куда горизонтальная позиция на диске
                    int depthProc = (int)Math.Floor((float)j / scaleDepth + 0.5);
                    if (depthProc >= pixelDepthLimit) depthProc = pixelDepthLimit - 1;

                    int cubesDepthProc = (int)Math.Floor((float)j / cubesScaleDepth + 0.5);
                    if (cubesDepthProc >= cubesPixelDepthLimit) cubesDepthProc = cubesPixelDepthLimit - 1;

                    for (int k = 0; k < frameWidth_px; k++)
                    {
                        //считать координату горизонтального пиксела на диске
                        int horizPos = horizOffset + k;
                        //обработать ее, чтобы она получила значения выводимого пиксела
                        horizPos = (int)Math.Floor((float)horizPos / scaleHoriz + 0.5);
                        if (horizPos >= pixelHorizLimit) horizPos = pixelHorizLimit - 1;

                        int cubesHorizPos = horizOffset + k;
                        cubesHorizPos = (int)Math.Floor((float)cubesHorizPos / cubesScaleHoriz + 0.5);
                        if (cubesHorizPos >= cubesPixelHorizLimit) cubesHorizPos = cubesPixelHorizLimit - 1;

                        //считать пиксел
                        UInt16 val = (UInt16)br.ReadUInt32();

                        //записать симметрично в набор данных
                        int newPos = horizPos * pixelDepthLimit * pixelVertFromFile + depthProc * pixelVertFromFile;
                        if (dataSet[newPos] < val) dataSet[newPos] = val;
                        if (dataSet[newPos + 1] < val) dataSet[newPos + 1] = val;

                        int newCubesPos = cubesHorizPos * cubesPixelDepthLimit * pixelVertFromFile + cubesDepthProc * pixelVertFromFile;
                        if (cubesSet[newCubesPos] < val) cubesSet[newCubesPos] = val;
                        if (cubesSet[newCubesPos + 1] < val) cubesSet[newCubesPos + 1] = val;
                    }
                }
            }
            catch
            {
            }
            br.Close();
        }
        
    }
}
