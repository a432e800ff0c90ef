/*
 * Holds one frame's pixel data: a raw sensor array, a parallel array of deci-Kelvin values, an
 * optional integrated raw array of the same length, and per-stage timing figures. SwapRawBuffer
 * lets a caller exchange a filled array for the frame's current one, so buffers can be reused
 * without copying. Length and RawValues always read the current raw array, and IntegratedRawValues
 * also reads it while integration is off.
 */
using System;

namespace DalneTec.Common.Imaging
{
    public class FrameData
    {
        private ushort[] _rawData;

        private ushort[] _tempDataDK;
        private ushort[] _integratedRawData;
        private bool _usesIntegratedBuffer;

        public FrameStatisticsStruct ProcessingStats;

        /// <summary>
        /// Both arrays get size elements and start zeroed; the integrated array is created later,
        /// only through UsesIntegratedBuffer.
        /// </summary>
        public FrameData(int size, bool initBuffers = true)
        {
            _rawData = new ushort[size];
            _tempDataDK = new ushort[size];
        }

        /// <summary>
        /// Deep-copies the raw and deci-K arrays; BlockCopy counts bytes, hence Length times
        /// sizeof(ushort).
        /// </summary>
        public FrameData(FrameData other)
        {
            _rawData = new ushort[other._rawData.Length];
            Buffer.BlockCopy(other._rawData, 0, _rawData, 0, other._rawData.Length * sizeof(ushort));
            _tempDataDK = new ushort[other._tempDataDK.Length];
            Buffer.BlockCopy(other._tempDataDK, 0, _tempDataDK, 0, other._tempDataDK.Length * sizeof(ushort));
        }

        /// <summary>
        /// Stores the given arrays by reference, so the caller and this frame share them.
        /// </summary>
        public FrameData(ushort[] rawData, ushort[] tempDataDK)
        {
            _rawData = rawData;
            _tempDataDK = tempDataDK;
        }

        /// <summary>
        /// Swap the raw buffer This is used to pass frame data onto subscribers
        /// to be processed and then return the buffer for reuse use swapping
        /// rather than copying the buffers is very important to WDR performance
        /// so we can't just copy constructo every time we pass it to a
        /// subscriber
        /// </summary>
        public void SwapRawBuffer(ref ushort[] newBuffer)
        {
            // A null buffer, or one whose length differs from the raw array, leaves both the frame
            // and the caller's variable unchanged.
            if (newBuffer == null)
            {
                return;
            }

            if (newBuffer.Length != _rawData.Length)
            {
                return;
            }

            // Example: the frame holds A and the caller passes B; afterwards the frame holds B and
            // the caller's variable holds A.
            var oldBuffer = _rawData;
            _rawData = newBuffer;

            // return our buffer so it can be reused
            newBuffer = oldBuffer;
        }

        public int Length
        {
            get { return _rawData.Length; }
        }

        public ushort[] RawValues
        {
            get { return _rawData; }
        }

        public ushort[] DeciKValues
        {
            get { return _tempDataDK; }
        }

        public bool UsesIntegratedBuffer
        {
            get { return _usesIntegratedBuffer; }
            set
            {
                // Assigning the current value keeps any existing integrated contents; switching on
                // allocates a zeroed array sized to the raw buffer, and switching off drops it.
                if (_usesIntegratedBuffer != value)
                {
                    _usesIntegratedBuffer = value;
                    if (_usesIntegratedBuffer)
                    {
                        _integratedRawData = new ushort[_rawData.Length];
                    }
                    else
                    {
                        _integratedRawData = null;
                    }
                }
            }
        }

        public ushort[] IntegratedRawValues
        {
            get
            {
                // Falls back to the raw array when integration is off.
                if (_usesIntegratedBuffer)
                {
                    return _integratedRawData;
                }
                return _rawData;
            }
        }


        public struct FrameStatisticsStruct
        {
            public float ReadFrameTime;

            public float LensCorrectTime;

            public float FrameIntegrateTime;

            public float FrameCalculateTime;

            public float RoiCalculateTime;

            public float RXWaitTime;

            public float RocTime;

            public float InterframeDelayTime;

            /// <summary>
            /// Adds only the processing stages and leaves out read, RX wait and interframe delay.
            /// Example: lens 1, integrate 2, calculate 3, ROI 4 and RoC 5 give 15.
            /// </summary>
            public float TotalProcessTime =>
                LensCorrectTime + FrameIntegrateTime + FrameCalculateTime + RoiCalculateTime + RocTime;
        }

    }

}
