using System;

namespace DataSetLoading
{
    /// <summary>
    /// Base of the readers: the texture limits and file name they are given, and the volumes and
    /// GL sizes a caller reads after Read().
    /// </summary>
    public abstract class DataSetReader
    {
        protected int maxTextureAllSize;
        protected int maxTextureDimSize;
        protected string fileName;
        protected bool isFull;

        public DataSetType DataType { get; protected set; }

        // placement and size of the volume in the 3D view
        public float originGLX, originGLY, originGLZ;
        public float sizeGLX, sizeGLY, sizeGLZ;

        // dimensions of the full volume and of the preview (cubes)
        public int dimensionGLX, dimensionGLY, dimensionGLZ;
        public int dimensionCubesX, dimensionCubesY, dimensionCubesZ;
        public int dataBitCount;

        public UInt16[] dataSet;
        public UInt16[] cubesSet;

        protected int percentLoaded;

        // loading progress: percent and message
        public event Action<int, string> ProgressChanged;

        public DataSetReader(int maxTextureAllSize, int maxTextureDimSize, string dataFileName, bool isFull)
        {
            this.maxTextureAllSize = maxTextureAllSize;
            this.maxTextureDimSize = maxTextureDimSize;
            this.fileName = dataFileName;
            this.isFull = isFull;
        }

        protected void RaiseEvent(int percent, string message)
        {
            Action<int, string> handler = this.ProgressChanged;
            if (handler != null)
            {
                handler(percent, message);
            }
        }

        public abstract LoadingErrorEnum Read();
    }
}
