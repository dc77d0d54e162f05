/*
 * Holds the optional changes to a source folder. A separate flag records whether the caption was
 * set, so a null caption can itself be a requested change. Merge copies a set caption, even a null
 * one, and non-null property dictionaries by reference. ClientProperties is stored in the
 * _serverProperties field.
 */
using System.Collections.Generic;

namespace Scene.Model.Values.Requests
{
    public class SourceFolderUpdateRequest
    {
        private string _caption;
        /// <summary>
        /// Becomes true through the Caption setter or a Merge, and nothing here clears it.
        /// </summary>
        private bool _captionSet;
        private IDictionary<string,string> _localProperties;
        private IDictionary<string,string> _serverProperties;

        /// <summary>
        /// The caption is copied whenever it is flagged, even when it is null. A null request
        /// throws NullReferenceException.
        /// </summary>
        public void Merge(SourceFolderUpdateRequest request)
        {
            if (request.IsCaptionSet)
            {
                _captionSet = true;
                _caption = request.Caption;
            }
            if (request.LocalProperties != null)
            {
                _localProperties = request.LocalProperties;
            }
            if (request.ClientProperties != null)
            {
                _serverProperties = request.ClientProperties;
            }
        }

        public bool IsCaptionSet
        {
            get
            {
                return _captionSet;
            }
        }

        public string Caption
        {
            get
            {
                return _caption;
            }
            // Any assignment, including null, marks the caption as changed.
            set
            {
                _caption = value;
                _captionSet = true;
            }
        }

        public IDictionary<string, string> LocalProperties
        {
            get
            {
                return _localProperties;
            }
            set
            {
                _localProperties = value;
            }
        }

        public IDictionary<string, string> ClientProperties
        {
            get
            {
                return _serverProperties;
            }
            set
            {
                _serverProperties = value;
            }
        }
    }
}
