using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Globalization;

namespace DataSetLoading
{
    //считыватель выпускающего формата данных, формируемых с томографа исследования костно-хрящевой ткани
    public class SgrDataSetReader: DataSetReader
    {
        //размеры в пикселах, получаемые с файлов данных
        private int frameWidth;      //ширина
        private int frameHeight;     //высота
        private int frameCount;      //количество кадров

        //размеры набора данных при выводе в виде кубиков
        private int cubesFrameWidthLimit;
        private int cubesFrameHeightLimit;
        private int cubesFrameCountLimit;

        //масштабные коэффициенты для набора данных, выводимых в виде кубиков
        private double cubesScaleWidth;
        private double cubesScaleHeight;
        private double cubesScaleCount;

        
        //конструктор
        public SgrDataSetReader(int maxTextureAllSize, int maxTextureDimSize, string dataFileName, bool isFull):
            base(maxTextureAllSize, maxTextureDimSize, dataFileName, isFull)
        {
            DataType = DataSetType.INTROVISOR_SGR;
        }


        //чтение с диска
        public override LoadingErrorEnum Read()
        {
            //считывает заголовок, определяет размеры
            if (!ReadParameters()) return LoadingErrorEnum.FileNotFound;

            CheckSize();
            ReadData();
            return LoadingErrorEnum.OK;
        }


        //чтение заголовка для определения размеров
        private bool ReadParameters()
        {
            //имя файла-аннотации, которе сопровождает данные
            string annotFileName = fileName.Replace(".sgr", ".cfg");
            if (!File.Exists(annotFileName)) return false;

            //измерения связаны с матрицей детекторов
            frameWidth = 256;       //количество ячеек в строке матрицы
            frameHeight = 160;      //количество строк матрицы, глубина в мм

            FileInfo fileInfo = new FileInfo(fileName);
            long fileLength = fileInfo.Length;
            // This assumes one byte per pixel. Example: a file of 256 * 160 * 100 bytes gives 100
            // frames. Trailing partial frames are dropped.
            frameCount = (int)(fileLength / frameWidth / frameHeight);


            //пространственные параметры - просматриваются из аннотационного файла
            float parW = 0.0f;  //измерение ячейки матрицы по горизонтали, мм
            float parH = 0.0f;  //измерение ячейки матрицы по вертикали, мм
            float originY = 0.0f;   //расстояние до оси вращения по вертикали
            float originX = 0.0f;   //расстояние до оси вращения по горизонтали
            float origin = 0.0f;    //расстояние от ип до оси вращения

            //построчное чтение файла (построен как трансляция консоли - но нам сейчас требуется только файл!)
            StreamReader sr = File.OpenText(annotFileName);
            while (!sr.EndOfStream)
            {
                //чтение очередной строки
                string line = sr.ReadLine();

                //разбор на параметр и его значение
                int parPos = line.IndexOf(':');
                if (parPos == -1) continue;     //skip a blank line or one without a parameter
                string indStr = line.Substring(0, parPos);
                string valueStr = line.Substring(parPos + 1);
                // Only the text between the first and second colons is used as the value.
                parPos = valueStr.IndexOf(':');
                if (parPos != -1)
                {
                    //убрать лишние двоеточия
                    valueStr = valueStr.Substring(0, parPos);
                }
                int par = Int32.Parse(indStr);

                //выбор интересующего параметра
                if (par == 19) float.TryParse(valueStr, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out origin);
                if (par == 20) float.TryParse(valueStr, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out originX);
                if (par == 21) float.TryParse(valueStr, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out originY);
                if (par == 22) float.TryParse(valueStr, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out parH);
                if (par == 115) float.TryParse(valueStr, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out parW);

            }
            sr.Close();

            //чтение коэффициента для формирования фактических размеров - меняется лаборантом на установке и появлений в заголовке файла не попадает
            EnterEncoderFactorForm efForm = new EnterEncoderFactorForm();
            efForm.EncoderFactor = 1.0f;
            efForm.ShowDialog();
            float encoderFactor = efForm.EncoderFactor;
            efForm.Dispose();

            //установка трёхмерных размеров
            this.originGLX = 0;
            this.originGLY = originX;
            this.originGLZ = origin;
            //width - измерение строки матрицы, высотой задаётся ещё одно измерение. третье - перемещение за фиксированное к-во оборотов
            this.sizeGLX = parW * encoderFactor * (frameCount - 1);
            this.sizeGLY = parH; //глубина
            this.sizeGLZ = originY;   //ширина
            this.dataBitCount = 8;

            return true;
        }

        //установка размеров задаваемых массивов
        private void CheckSize()
        {


            //установка размеров текстур volume (предел зашит)
            dimensionGLX = frameCount;
            dimensionGLY = frameHeight;
            dimensionGLZ = frameWidth;

            //предельные размеры кубиков
            int pixelHorizLimit_cube = 64;
            int pixelDepthLimit_cube = 40;
            int frameCountLimit_cube = 40;


            if (frameWidth > pixelHorizLimit_cube)
            {
                double scaleFactor = (double)frameWidth / (double)pixelHorizLimit_cube;
                this.cubesFrameWidthLimit = (int)Math.Floor(frameWidth / scaleFactor);
                this.cubesScaleWidth = (double)frameWidth / (double)this.cubesFrameWidthLimit;
            }
            else
            {
                this.cubesFrameWidthLimit = frameWidth;
                this.cubesScaleWidth = 1.0;
            }

            if (frameHeight > pixelDepthLimit_cube)
            {
                double scaleFactor = (double)frameHeight / (double)pixelDepthLimit_cube;
                this.cubesFrameHeightLimit = (int)Math.Floor(frameHeight / scaleFactor);
                this.cubesScaleHeight = (double)frameHeight / (double)this.cubesFrameHeightLimit;
            }
            else
            {
                this.cubesFrameHeightLimit = frameHeight;
                this.cubesScaleHeight = 1.0;
            }

            if (frameCount > frameCountLimit_cube)
            {
                double scaleFactor = (double)frameCount / (double)frameCountLimit_cube;
                this.cubesFrameCountLimit = (int)Math.Floor(frameCount / scaleFactor);
                this.cubesScaleCount = (double)frameCount / (double)this.cubesFrameCountLimit;
            }
            else
            {
                this.cubesFrameCountLimit = frameCount;
                this.cubesScaleCount = 1.0;
            }

            //установка размеров наборов данных кубиков
            dimensionCubesX = cubesFrameCountLimit;
            dimensionCubesY = cubesFrameHeightLimit;
            dimensionCubesZ = cubesFrameWidthLimit;
        }

        //считывание данных
        private void ReadData()
        {

            //создать и перебросить данные
            int size = frameWidth * frameHeight * frameCount;
            this.dataSet = new UInt16[size];

            //создать и переслать данные для кубиков
            int cubesSize = cubesFrameWidthLimit * cubesFrameHeightLimit * cubesFrameCountLimit;
            cubesSet = new UInt16[cubesSize];

            //читать файл
            BinaryReader br = new BinaryReader(File.OpenRead(fileName));

            for (int i = 0; i < frameCount; i++)
            {
                //обработать координату кадра
                int frameCountProc = (int)Math.Floor((float)i / cubesScaleCount + 0.5);
                if (frameCountProc >= cubesFrameCountLimit) frameCountProc = cubesFrameCountLimit - 1;

                for (int j = 0; j < frameHeight; j++)
                {
                    //это не номер выводимого пиксела! Здесь - куда горизонтальная позиция на диске
                    int heightProc = (int)Math.Floor((float)j / cubesScaleHeight + 0.5);
                    if (heightProc >= cubesFrameHeightLimit) heightProc = cubesFrameHeightLimit - 1;

                    for (int k = 0; k < frameWidth; k++)
                    {
                        //считать координату горизонтального пиксела на диске
                        int widthPos = frameWidth - k - 1;
                        //обработать ее, чтобы она получила значения выводимого пиксела
                        widthPos = (int)Math.Floor((float)widthPos / cubesScaleWidth + 0.5);
                        if (widthPos >= cubesFrameWidthLimit) widthPos = cubesFrameWidthLimit - 1;

                        //прочитать пиксел и перебросить его в массив
                        UInt16 val = br.ReadByte();

                        //для основного набора данных
                        //координата в массиве  
                        int pos = (frameWidth - k - 1) * frameHeight * frameCount + j * frameCount + i;
                        // Every position is written exactly once, so plain assignment is enough.
                        // The block copy instead keeps whichever sample was written last.
                        dataSet[pos] = val;

                        //для набора данных кубиков
                        int posCubes = widthPos * cubesFrameHeightLimit * cubesFrameCountLimit + heightProc * cubesFrameCountLimit + frameCountProc;
                        cubesSet[posCubes] = val;
                    }
                }
                

                //индикация в процентах о ходе выполнения считывания
                int percent = i * 100 / frameCount;
                if (percent > percentLoaded) RaiseEvent(percent, "");
                percentLoaded = percent;
            }
            br.Close();

            //инициировать событие окончания загрузки
            RaiseEvent(100, "");
        }

        }
}
