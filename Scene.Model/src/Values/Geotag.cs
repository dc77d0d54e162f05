/*
 * Stores a location as fixed-point integers. Longitude and latitude are in millionths of a degree,
 * direction is in hundredths of a degree, and altitude is kept unscaled. ToRnGeotag and
 * FromRnGeotag convert to and from RnGeotag's decimal degrees, and FromRnGeotag runs Normalize to
 * reject out-of-range coordinates. ToString and FromString round-trip a four-field comma-separated
 * text in which an empty altitude or direction field means null.
 */
using System;
using System.Text;
using Scene.Model.Site;
using Scene.Model.Server.Values;

namespace Scene.Model.Values
{
    public class Geotag 
    {
        /// <summary>
        /// 139.691706° is stored as 139691706. The largest bound, 180 × 1,000,000, still fits in an
        /// int.
        /// </summary>
        private const int ScaleLongLat = 1000000;
        /// <summary>
        /// 90.5° is stored as 9050.
        /// </summary>
        private const int ScaleDir = 100;
        private const int MinLong = -180 * ScaleLongLat;
        private const int MaxLong = +180 * ScaleLongLat;
        private const int MinLat = -90 * ScaleLongLat;
        private const int MaxLat = +90 * ScaleLongLat;
        private const int MinDir = 0;
        private const int MaxDirExclusive = 360 * ScaleDir;
        

        public Geotag() { }
        public Geotag(int longitude, int latitude, int? altitude, int? direction) 
        {
            Longitude = longitude; 
            Latitude = latitude; 
            Altitude = altitude;
            Direction = direction;
        }

        // returns: false if invalid
        public bool Normalize()
        {
            // Out-of-range longitude or latitude makes the whole tag invalid. A bad direction is
            // only cleared: 36000 (360.00°) becomes null and the method still returns true.
            // Altitude is never checked.
            if (Longitude < MinLong || Longitude > MaxLong)
            {
                return false;
            }
            if (Latitude < MinLat || Latitude > MaxLat)
            {
                return false;
            }
            if (Direction.HasValue)
            {
                int dir = Direction.Value;
                if (dir < MinDir || dir >= MaxDirExclusive) 
                {
                    Direction = null;
                }
            }
            return true;
        }

        public RnGeotag ToRnGeotag()
        {
            RnGeotag dst = new RnGeotag();
            // Decimal division is exact, so 139691706 / 1000000 gives 139.691706.
            dst.Longitude = (decimal) Longitude / ScaleLongLat;
            dst.Latitude = (decimal) Latitude / ScaleLongLat;
            dst.Altitude = Altitude;
            if (Direction.HasValue)
            {   
                dst.Direction = (decimal) Direction.Value / ScaleDir;
            }
            return dst;
        }

        public static Geotag FromRnGeotag(RnGeotag src)
        {
            if (src == null)
            {
                return null;
            }
            // Both coordinates are needed. A missing one yields null, not a partial tag.
            if (src.Longitude == null || src.Latitude == null)
            {
                return null;
            }
            // The decimal-to-int cast truncates toward zero, so 35.6895019 × 1000000 = 35689501.9
            // becomes 35689501. A value too large for an int throws OverflowException.
            Geotag dst = new Geotag(
                (int) (src.Longitude.Value * ScaleLongLat),
                (int) (src.Latitude.Value * ScaleLongLat),
                src.Altitude, null);
            if (src.Direction != null)
            {
                dst.Direction = (int) (src.Direction.Value * ScaleDir);
            }
            // Out-of-range coordinates turn into null here, while an invalid direction is only
            // dropped.
            if (!dst.Normalize())
            {
                return null;
            }
            return dst;
        }

        public int Longitude { get; set; }
        public int Latitude { get; set; }
        public int? Altitude { get; set; }
        public int? Direction { get; set; }

        /// <summary>
        /// Nullable comparisons treat two null altitudes or directions as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Geotag x = obj as Geotag;
            if (x == null)
            {
                return false;
            }
            return
                Longitude == x.Longitude && Latitude == x.Latitude &&
                Altitude == x.Altitude && Direction == x.Direction;
        }

        /// <summary>
        /// With lifted nullable arithmetic, a null Altitude makes the sum null and resets hash to
        /// 0. A null Direction likewise leaves 0. So (any, any, null, 9000) hashes to 9000.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 1;
            hash = (31 * hash) + Longitude;
            hash = (31 * hash) + Latitude;
            hash = ((31 * hash) + Altitude) ?? 0;
            hash = ((31 * hash) + Direction) ?? 0;
            return hash;
        }

        /// <summary>
        /// (139691706, 35689501, null, 9000) becomes "139691706,35689501,,9000". The trailing
        /// fields stay empty when null, so there are always four fields.
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder(128);
            s.Append(PhotoPropertiesUtil.ToInt32String(Longitude)).Append(',');
            s.Append(PhotoPropertiesUtil.ToInt32String(Latitude)).Append(',');
            if (Altitude != null)
            {            
                s.Append(PhotoPropertiesUtil.ToInt32String(Altitude.Value));
            }
            s.Append(',');
            if (Direction != null)
            {
                s.Append(PhotoPropertiesUtil.ToInt32String(Direction.Value));
            }
            return s.ToString();
        }

        /// <summary>
        /// Null or blank text gives null, and any count of comma-separated fields other than four
        /// throws ArgumentException. Normalize is not applied, so out-of-range values are kept.
        /// </summary>
        public static Geotag FromString(string s)
        {
            if (s == null)
            {
                return null;
            }
            s = s.Trim();
            if (s.Length == 0)
            {
                return null;
            }
            string[] e = s.Split(',');
            if (e.Length != 4)
            {
                throw new ArgumentException(s);
            }
            Geotag geotag = new Geotag();
            geotag.Longitude = PhotoPropertiesUtil.FromInt32String(e[0]);
            geotag.Latitude = PhotoPropertiesUtil.FromInt32String(e[1]);
            if (!String.IsNullOrWhiteSpace(e[2]))
            {
                geotag.Altitude = PhotoPropertiesUtil.FromInt32String(e[2]);
            }
            if (!String.IsNullOrWhiteSpace(e[3]))
            {
                geotag.Direction = PhotoPropertiesUtil.FromInt32String(e[3]);
            }
            return geotag;
        }
    }
}
