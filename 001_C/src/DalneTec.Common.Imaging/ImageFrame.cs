using DalneTec.Common.AoiAlarms;
using DalneTec.Common.Enumerations;
using System;
using System.Threading;

namespace DalneTec.Common.Imaging
{
    /// <summary>
    ///     This represents the ROI objects of a single "snapshot" of image, and the associated data
    ///     which accompanies that image.
    ///     This also includes concurrency management of the image FrameData.
    /// </summary>
    public class ImageFrame : IDisposable
    {
        /// <summary>
        /// Guards _lockCount, _lockFlags and LastLock. LockIfFree waits only 5 ms for it; the other
        /// lock methods block.
        /// </summary>
        private readonly object _lockObject = new object();
        private bool _disposed = false;

        /// <summary>
        ///     Number of active "locks" on the FrameData buffer.  This is used to ensure
        ///     that a FrameData buffer won't be released until there are not Locks keeping it from
        ///     being unintentionally released.
        /// </summary>
        private int _lockCount;
        /// <summary>
        ///     Bit field flags used to track which and how many locks are set.  If this value is 0
        ///     can be considered "available".
        /// </summary>
        private int _lockFlags;

        /// <summary>
        /// LastLock starts at creation, so GetSecondsSinceLastLock measures from construction until
        /// the first successful LockIfFree.
        /// </summary>
        public ImageFrame()
        {
            this.MetaData = new FrameMetaData();
            this.AmbientAlarm = new Alarm(new AlarmConfiguration(), 0);
            this.LastLock = DateTime.UtcNow;
        }

        // Get the pixel value for x,y co-ords in the coordinate space of the Image
        public ushort GetDeciKAtLocation(int x, int y)
        {
            // Row-major index: with width 640, x=10 and y=2 give 2*640+10 = 1290. Indices past the
            // end are clamped to the last pixel; x and y must still give a non-negative index.
            var lPixelLocation = y * this.MetaData.FrameWidth + x;
            if (lPixelLocation >= this.FrameData.Length)
            {
                lPixelLocation = this.FrameData.Length - 1;
            }

            return this.FrameData.DeciKValues[lPixelLocation];
        }

        public ImageFrame(int size) : this()
        {
            this.FrameData = new FrameData(size);
            this._lockCount = 0;
            this.LastLock = DateTime.UtcNow;
        }

        /// <summary>
        ///     Construct a deep copy from the passed ImageFrame.
        ///     This does a full copy including 
        /// </summary>
        public ImageFrame(ImageFrame other)
        {
            // Does not chain to this(), so the copy starts with no locks and LastLock at its
            // default value until LockIfFree succeeds.
            this.MetaData = new FrameMetaData(other.MetaData);
            this.AmbientC = other.AmbientC;
            this.ThermocoupleTempC = other.ThermocoupleTempC;
            this.ThermocoupleStatus = other.ThermocoupleStatus;
            this.AmbientAlarm = other.AmbientAlarm;
            this.FrameRate = other.FrameRate;
            this.DisplayUnits = other.DisplayUnits;
            this.Offset = other.Offset;
            this.IsRelativeValues = other.IsRelativeValues;
            // Pixel buffers are deep-copied, so locks on the source frame do not cover this copy.
            this.FrameData = new FrameData(other.FrameData);
        }

        private DateTime LastLock { get; set; }


        /// <summary>
        ///     Raw frame data of the current image.  At present these values
        ///     are only valid within the current scope of processing and should
        ///     not be deemed valid for any use outside of that scope, as the underlying
        ///     buffer may be deallocated or reassigned.  The values held within here may
        ///     be inspected, but should not be changed or metnioned into.
        ///     Use the locking mechanism documented below when accessing this properrty.
        /// </summary>
        public FrameData FrameData { get; set; }

        /// <summary>
        ///     Is this frame Available? (i.e. has 0 locks on it)
        /// </summary>
        public bool IsAvailable => this._lockFlags == 0;

        /// <summary>
        ///     Number of data elements in the buffers contained within this frame.
        /// </summary>
        public int BufferSize => this.FrameData.Length;

        /// <summary>
        ///     This property holds the metadata associated with this image FrameData.
        ///     this includes system data as well as processing data associated with
        ///     the image, such as the number of lines in the image, whether x axis
        ///     flipping is complete, the temperature of the lens, and so forth.
        ///     This also contains the DisplayUnits, which defines how values of this
        ///     image will be presented.
        /// </summary>
        public FrameMetaData MetaData { get; set; }

        /// <summary>
        ///     Value of the Ambient Sensor associated with the subsystem.
        /// </summary>
        public float AmbientC { get; set; }

        /// <summary>
        ///     Value of the Thermocouple associated with the camera.
        /// </summary>
        public float ThermocoupleTempC { get; set; }

        public int ThermocoupleStatus { get; set; }

        /// <summary>
        ///     Available alarms for the Ambient Temp
        /// </summary>
        public Alarm AmbientAlarm { get; set; }

        /// <summary>
        ///     Display Units of Temperature.  This is used to set the
        ///     preferred display units for representing the data within this image
        ///     The presentation of the units is up to the UI insofar as what it may select
        ///     the underlying data, however, will be natively in K or Celsius as supported
        ///     by the underlying Reactive software
        /// </summary>
        public TemperatureUnits DisplayUnits { get; set; }

        /// <summary>
        ///     Streaming framerate reported by the reactive Camera library [optional] (may be 0 if not reported)
        /// </summary>
        public double FrameRate { get; set; }

        public bool IsDisposed
        {
            get { return _disposed; }
        }

        ///<summary>
        /// Pixel coordinate value offset. 
        /// </summary>
        public ushort Offset { get; set; }

        /// <summary>
        /// Zero means no offset is applied.
        /// </summary>
        public bool IsOffset
        {
            get { return Offset != 0; }
        }

        public bool IsRelativeValues { get; set; }
        
        /// <summary>
        /// Lock IDs are bit positions in the int _lockFlags. With IDs 1..30, the highest bit used
        /// is 1 &lt;&lt; 30, just below the sign bit.
        /// </summary>
        private const int MaxLocks = 30;

        /// <summary>
        ///     Check to see if the framedata currently "available" meaning there are no current
        ///     locks on the framedata (buffer) etc.  If there is an available buffer it can be locked
        ///     immediately from the returned value and all available locks will be applied to it
        ///     protecting it from being deallocated in any environment it may be active on.
        ///     This also ensures that this resource is held until all locks that may be placed on
        ///     it are released.
        /// </summary>
        /// <returns>
        ///     >0 if this frame can be locked (by applying the returned value as its lock ID) OR
        ///     -1 if this frame is currently locked and cannot be locked again at this time.
        ///     When obtaining this lock successfuly users may use this lock identifier
        ///     to release their lock using ReleaseLock(int lockId)
        /// </returns>
        public int LockIfFree()
        {
            // this is the easiest thing, otherwise fail as quickly as possible
            if (_disposed)
            {
                return -1;
            }

            // only block for a super short period of time
            if (Monitor.TryEnter(_lockObject, 5))
            {
                int rVal = -1;

                try
                {
                    if (IsAvailable)
                    {
                        // The first lock always gets ID 1 (bit 0x02 = 1 << 1). Bit 0 is never set,
                        // so _lockFlags == 0 reliably means free.
                        _lockCount = 1;
                        _lockFlags = 0x02;

                        // return the lockID
                        rVal = 1;

                        this.LastLock = DateTime.UtcNow;
                    }
                }
                catch
                {
                    // return fail if there are any exceptions
                    rVal = -1;
                }
                finally
                {
                    Monitor.Exit(_lockObject);
                }
                return rVal;
            }
            return -1;
        }

        /// <summary>
        ///     Used by image consumers to add a lock to the buffer to prevent
        ///     deallocation or rendering invalid by someone who also holds the
        ///     ImageFrame.
        ///     This method may be called after a call to IsAvailable() to acquire the lock
        ///     on the buffer at that time to avoid a race conditino where the buffer becomes
        ///     available and unavailable both during your call.
        ///     This method does not itself attempt to confirm that the buffers are available
        ///     as the buffer owner may wish to lock resource even if it is available so as
        ///     not to cause a race condition between processing threads.
        /// </summary>
        ///
        /// <returns>Returns -1 if the buffers cannot be locked or a  LockID>0 if the lock is successfully placed.
        /// when returned, users of the FrameData property may determine that the data have been assigned a lock and will not
        /// be deallocated.  The LockID is the ID used to release the lock later during ReleaseLock(int lockId)
        /// during during the  (this allows users of the ImagFrame buffer to reference the buffer locks during a single thread)
        /// Otherwise the buffer may not be locked and a value of -1 is returned.
        /// </returns>
        public int LockBuffers()
        {
            lock (_lockObject)
            {
                int rVal;

                // Only adds to a frame already claimed through LockIfFree; a free frame cannot be
                // claimed here, and a disposed one cannot be locked at all.
                if (IsAvailable || _disposed)
                {
                    rVal = -1;
                    return rVal;
                }

                // At 30 outstanding IDs further requests get -1; IDs are not reused until every
                // lock is released and the count resets.
                if (_lockCount >= MaxLocks)
                {
                    return -1;
                }

                // update the lock count
                rVal = Interlocked.Increment(ref _lockCount);
                // The new count is the lock ID, so the second holder gets 2 (bit 0x04), the third
                // 3, and so on.
                _lockFlags |= (1 << rVal);
                return rVal;
            }
        }

        /// <summary>
        ///     Used by framedata consumers to release their lock on this framedata buffers.
        ///     Calls to this method should be active when users of this frame are finished
        ///     with the buffers.  Users should be sure to confirm valid LockIDs
        ///     from LockBuffers().
        ///     Once all locks are released, the ImageFrame is considered Available
        /// </summary>
        public void ReleaseLock(int lockId)
        {
            lock (_lockObject)
            {
                // IDs outside 1..30 are ignored, including the -1 returned by a failed lock.
                if (lockId < 1)
                {
                    return;
                }

                if (lockId > MaxLocks)
                {
                    return;
                }

                // Clearing a bit that is already clear changes nothing, so a repeated release has
                // no effect.
                this._lockFlags &= ~(1 << lockId);
                // When the last bit clears, the count resets, so the next LockIfFree hands out ID
                // 1 again.
                if (this.IsAvailable)
                {
                    this.ReleaseResources();
                }
            }
        }

        public double GetSecondsSinceLastLock()
        {
            return DateTime.UtcNow.Subtract(LastLock).TotalSeconds;
        }

        /// <summary>
        /// Resets only the counter; the buffers themselves are not freed or cleared here.
        /// </summary>
        private void ReleaseResources()
        {
            _lockCount = 0;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // After this, LockIfFree and LockBuffers both return -1.
                ReleaseResources();

                _disposed = true;
                // While any lock bit is still set, FrameData and MetaData are kept for the
                // holders; a later ReleaseLock does not null them.
                if (!this.IsAvailable)
                {
                    return;
                }

                FrameData = null;
                MetaData = null;
            }
        }
    }
}
