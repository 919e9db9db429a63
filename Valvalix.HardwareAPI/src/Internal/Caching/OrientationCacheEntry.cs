/*
 * Stores an orientation as four floats x, y, z, w in a serializable cache entry tagged with a
 * format version string. Implicit conversions to and from a four-float tuple let callers switch
 * between the two forms, and converting from a tuple goes through the constructor.
 */
using System;

namespace Valvalix.HardwareAPI.Internal.Caching
{
    [Serializable]
    internal struct OrientationCacheEntry : ICacheEntry
    {
        #region Public functions

        public static implicit operator (float x, float y, float z, float w) (OrientationCacheEntry c) => (c.x, c.y, c.z, c.w);
        public static implicit operator OrientationCacheEntry((float x, float y, float z, float w) t) => new OrientationCacheEntry(t.x, t.y, t.z, t.w);

        string ICacheEntry.GetFileVersion() => fileVersion;

        #endregion

        #region Public fields and properties

        public const string FILE_VERSION = "1.0.0";

        public string fileVersion;

        public float x;
        public float y;
        public float z;
        public float w;

        #endregion

        #region Constructors

        public OrientationCacheEntry(float x, float y, float z, float w)
        {
            // Only this constructor stamps the version, so a default-constructed entry has a null
            // fileVersion, and GetFileVersion returns that null.
            fileVersion = FILE_VERSION;

            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        #endregion
    }
}
