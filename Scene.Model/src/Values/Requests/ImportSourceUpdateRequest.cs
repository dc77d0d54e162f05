/*
 * Holds the optional changes to an import source, where a null property means "leave as is". Merge
 * overlays another request's non-null values onto this one, so the later request wins field by
 * field. Because of that, Merge can never set a field back to null. ClientProperties is stored in
 * the _serverProperties field.
 */
using System.Collections.Generic;

namespace Scene.Model.Values.Requests
{
    using IDDic = IDictionary<string, string>;

    public class ImportSourceUpdateRequest
    {
        private string _name;
        private string _caption;
        private string _path;
        private bool? _defaultScan;
        private IDDic _localProperties;
        private IDDic _serverProperties;

        /// <summary>
        /// Throws NullReferenceException if request is null. Dictionaries are taken by reference,
        /// so later changes to them through either request are visible in both.
        /// </summary>
        public void Merge(ImportSourceUpdateRequest request)
        {
            if (request.Caption != null)
            {
                _caption = request.Caption;
            }
            if (request.Name != null)
            {
                _name = request.Name;
            }
            if (request.Path != null)
            {
                _path = request.Path;
            }
            if (request.LocalProperties != null)
            {
                _localProperties = request.LocalProperties;
            }
            if (request.ClientProperties != null)
            {
                _serverProperties = request.ClientProperties;
            }
            if (request.IsDefaultScan != null)
            {
                _defaultScan = request.IsDefaultScan;
            }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Caption
        {
            get { return _caption; }
            set { _caption = value; }
        }

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public IDDic LocalProperties
        {
            get { return _localProperties; }
            set { _localProperties = value; }
        }

        public IDDic ClientProperties
        {
            get { return _serverProperties; }
            set { _serverProperties = value; }
        }

        /// <summary>
        /// Nullable so that an explicit false stays distinct from "not requested", and Merge copies
        /// false but skips null.
        /// </summary>
        public bool? IsDefaultScan
        {
            get { return _defaultScan; }
            set { _defaultScan = value; }
        }
    }
}
