/*
 * Holds a photo's id, file name and pixnail id together with two raw property strings, and decodes
 * each string only when a getter first needs it. The client string is decoded by
 * SourcePhotoClientProperties and the local string by SourcePhotoLocalProperties. Each decoded
 * object is then cached in its field for later calls. When built from a DbPhoto, the local string
 * is taken from OptionS1.
 */
using Scene.Model.Core.Site;

namespace Scene.Model.Core.Db.Entities
{
    public class SitePhoto : ISiteModelPhoto
    {
        private SourcePhotoClientProperties _client;
        private SourcePhotoLocalProperties _local;
        /// <summary>
        /// The raw strings are kept exactly as given; decoding waits for the Client and Local
        /// getters.
        /// </summary>
        private readonly string _clientProperties;
        private readonly string _localProperties;

        public SitePhoto(int sysId, string fileName, int pixnailId, string clientProperties, string localProperties)
        {
            _clientProperties = clientProperties;
            _localProperties = localProperties;
            SysId = sysId;
            FileName = fileName;
            PixnailId = pixnailId;
        }

        /// <summary>
        /// Reads the values from the DbPhoto once, at construction.
        /// </summary>
        public SitePhoto(DbPhoto photo)
            : this(photo.SysId, photo.FileName, photo.PixnailId, photo.ClientProperty, photo.OptionS1)
        {
        }

        protected SourcePhotoClientProperties Client
        {
            get
            {
                if (_client == null)
                {
                    // Deserialize returns null for a string no longer than the prefix. An empty
                    // instance is used then, so the getters below always have an object.
                    _client = _clientProperties != null ?
                        SourcePhotoClientProperties.Deserialize(_clientProperties) ?? new SourcePhotoClientProperties() : new SourcePhotoClientProperties();
                }
                return _client;
            }
        }
        protected SourcePhotoLocalProperties Local
        {
            get
            {
                if (_local == null)
                {
                    // Same lazy rule as Client: a null string, or a null result from Deserialize,
                    // gives an empty instance.
                    _local = _localProperties != null ?
                        SourcePhotoLocalProperties.Deserialize(_localProperties) ?? new SourcePhotoLocalProperties() : new SourcePhotoLocalProperties();
                }
                return _local;
            }
        }

        public int SysId { get; private set; }
        public int PixnailId { get; private set; }

        public string FileName { get; private set; }
        /// <summary>
        /// With an empty instance, the numeric getters return 0 and the string getters return null.
        /// </summary>
        public long FileDate { get { return Client.FileDate; } }
        public long FileSize { get { return Client.Size; } }
        public string Digest { get { return Local.Digest; } }
        public string DateTaken { get { return Client.DateTaken; } }
        public int Width { get { return Client.Width; } }
        public int Height { get { return Client.Height; } }

        public string ScanData { get { return Client.ScanData; } }
        
    }
}
