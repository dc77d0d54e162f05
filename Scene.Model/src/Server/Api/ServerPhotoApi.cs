/*
 * Fetches, bulk-fetches and uploads photos, here called pixnails and aliased as Photo. Each public
 * method queues a delegate to a virtual Core method through Host.Queue, with auth required. A
 * single fetch is a GET whose optional include_representation_url query is built by
 * appendIncludeUrlTypes, and getOrNull turns a not-found error into a successful null result. A
 * bulk fetch posts the ids and the same include list as form fields. An upload posts metadata
 * fields plus the image stream as multipart form data, and both of these use the long request
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Zalritia.Common;
using Zalritia.Common.Async;
using Zalritia.Common.Util;
using Scene.Model.Server.Async;
using Scene.Model.Server.Values;
using Scene.Model.Values;
using Photo = Scene.Model.Server.Values.RnPixnail;

namespace Scene.Model.Server.Api
{
    public class ServerPhotoApi : ServerApiBase, IModelServerPhotoAccessor
    {
        public ServerPhotoApi(IHost host)
            : base(host)
        { }

        #region GetPixnail

        public IRxAsyncOperation<Photo> GetPixnail(IServerContext context, string pixnailId,
                ICollection<RnPixnailIncludeUrlType> includeUrlTypes, TaskPriority priority)
        {
            return Host.Queue(() => GetPixnailCore(context, pixnailId, includeUrlTypes),
                            "Photo::GetPixnail", context, true, priority);
        }

        /// <summary>
        /// The '?' prefix is used because the include list is the only query parameter on this URL.
        /// </summary>
        protected virtual IRxAsyncOperation<Photo> GetPixnailCore(IServerContext context,
                string pixnailId, ICollection<RnPixnailIncludeUrlType> includeUrlTypes)
        {
            var sb = new StringBuilder(1024);
            sb.Append(Host.EndPointUrl).Append("/pixnails/").Append(pixnailId);

            appendIncludeUrlTypes(sb, includeUrlTypes, '?');
            return getOrNull<Photo>(context, sb.ToString());
        }

        /// <summary>
        /// Writes nothing for a null or empty collection. Otherwise the normalized names are joined
        /// with %2C, so a set holding only Available gives "?include_representation_url=available".
        /// prefix is the character written before the parameter name.
        /// </summary>
        private static void appendIncludeUrlTypes(StringBuilder sb,
                ICollection<RnPixnailIncludeUrlType> includeUrlTypes, char prefix)
        {
            if (!includeUrlTypes.IsNullOrEmpty())
            {
                var normalized = normalizeIncludeUrlTypes(includeUrlTypes);

                sb.Append(prefix).Append("include_representation_url=");

                bool first = true;
                foreach (var type in normalized)
                {
                    if (first) first = false;
                    else sb.Append(CommaInUrl);

                    sb.Append(type);
                }
            }
        }

        /// <summary>
        /// Lowercases each enum name and drops duplicates. When Available is met, the set is
        /// cleared and the loop stops, so any input that contains Available yields only
        /// "available". HashSet enumeration order is unspecified, so the joined order may differ
        /// from the input order.
        /// </summary>
        private static HashSet<string> normalizeIncludeUrlTypes(ICollection<RnPixnailIncludeUrlType> includeUrlTypes)
        {
            var set = new HashSet<string>();
            foreach (var type in includeUrlTypes)
            {
                if (RnPixnailIncludeUrlType.Available == type)
                {
                    set.Clear();
                    set.Add(type.ToString().ToLowerInvariant());
                    break;
                }

                set.Add(type.ToString().ToLowerInvariant());
            }

            return set;
        }

        public IRxAsyncOperation<List<Photo>> GetPixnails(IServerContext context,
                ICollection<string> pixnailIds, ICollection<RnPixnailIncludeUrlType> includeUrlTypes, TaskPriority priority)
        {
            return Host.Queue(() => GetPixnailsCore(context, pixnailIds, includeUrlTypes),
                            "Photo::GetPixnails", context, true, priority);
        }

        protected virtual IRxAsyncOperation<List<Photo>> GetPixnailsCore(IServerContext context,
                ICollection<string> pixnailIds, ICollection<RnPixnailIncludeUrlType> includeUrlTypes)
        {
            // Null or empty ids give an already-succeeded empty list without contacting the
            // server.
            if (pixnailIds.IsNullOrEmpty())
                return CompletedOperation<List<Photo>>.Succeeded(new List<Photo>(0));

            string url = Host.EndPointUrl + "/pixnails/bulk_get";

            var param = new Dictionary<string, string>(2);
            var sb = new StringBuilder(pixnailIds.Count * (36 + 1)); // 36 for UUID string, 1 for comma
            // The ids are joined with a plain comma here because they travel as a form field, not
            // in the URL.
            sb.Join(pixnailIds, ",");
            param["pixnail_ids"] = sb.ToString();

            if (!includeUrlTypes.IsNullOrEmpty())
            {
                var normalized = normalizeIncludeUrlTypes(includeUrlTypes);
                // Setting Length to 0 reuses the same builder for the include list.
                sb.Length = 0;
                sb.Join(normalized, ",");

                param["include_representation_url"] = sb.ToString();
            }

            var request = new SceneServerRequest<List<Photo>>(context, Host, new Uri(url), requiresAuth: true)
            {
                Timeout = ServerUtil.DefaultRequestTimeoutLong // 3 min
            };

            return request.Begin(new PostRequestHandler(param), new JsonResponseHandler<List<Photo>>());
        }

        #endregion

        #region CreatePixnail

        public IRxAsyncOperation<Photo> CreatePixnail(IServerContext context,
                IInputFileRef pixnail, RnPixnailCreateRequest request, TaskPriority priority)
        {
            return Host.Queue(() => CreatePixnailCore(context, pixnail, request),
                            "Photo::CreatePixnail", context, true, priority);
        }

        /// <summary>
        /// Only non-null metadata is sent, through the addIfNotNull overloads, so a missing value
        /// is left out instead of being sent empty.
        /// </summary>
        protected virtual IRxAsyncOperation<Photo> CreatePixnailCore(IServerContext context,
                IInputFileRef pixnail, RnPixnailCreateRequest request)
        {
            string url = Host.EndPointUrl + "/pixnails";

            var param = new Dictionary<string, string>(32);
            addIfNotNull(param, "digest", request.Digest);
            addIfNotNull(param, "file_name", request.FileName);
            addIfNotNull(param, "date_taken", request.DateTaken);
            addIfNotNull(param, "import_client_type", request.ImportClientType);
            addIfNotNull(param, "import_client_name", request.ImportClientName);
            addIfNotNull(param, "import_source_type", request.ImportSourceType);
            addIfNotNull(param, "import_source_name", request.ImportSourceName);
            addIfNotNull(param, "import_source_path", request.ImportSourcePath);
            addIfNotNull(param, "original_file_size", request.OriginalFileSize);
            addIfNotNull(param, "original_file_property", request.OriginalFileProperty);
            addIfNotNull(param, "original_image_width", request.OriginalImageWidth);
            addIfNotNull(param, "original_image_height", request.OriginalImageHeight);
            addIfNotNull(param, "exif_iso_sensitivity", request.ExifIsoSensitivity);
            addIfNotNull(param, "exif_exposure_time", request.ExifExposureTime);
            addIfNotNull(param, "exif_f_number", request.ExifFNumber);
            addIfNotNull(param, "exif_flash", request.ExifFlash);
            addIfNotNull(param, "exif_auto_white_balance", request.ExifAutoWhiteBalance);
            addIfNotNull(param, "exif_exposure_bias_value", request.ExifExposureBiasValue);
            addIfNotNull(param, "exif_camera_maker_name", request.ExifCameraMakerName);
            addIfNotNull(param, "exif_camera_model", request.ExifCameraModel);
            addIfNotNull(param, "exif_focal_length", request.ExifFocalLength);

            var req =
                    new SceneServerRequest<Photo>(context, Host, new Uri(url), requiresAuth: true)
                    {
                        Timeout = ServerUtil.DefaultRequestTimeoutLong // 3 min
                    };

            // This method opens the stream. It is disposed through RxTypeUtil.SafeDispose when the
            // request operation raises Completed.
            var stream = pixnail.Open();

            // The image is sent as a form file part named representation, with a fixed file name
            // and image/jpeg type whatever the source file is called.
            FormDataRequestHandler handler =
                new PostFileRequestHandler(param)
                .AddFile("representation", stream, "dummyName.jpg", "image/jpeg");

            var task = req.Begin(handler, new JsonResponseHandler<Photo>());

            task.Completed += () => RxTypeUtil.SafeDispose(stream);
            return task;
        }

        /// <summary>
        /// Strings are added whenever they are non-null, even if empty. The nullable number and
        /// bool overloads format the value with ToParameter, so an OriginalImageWidth of 4032 is
        /// sent as "4032".
        /// </summary>
        private void addIfNotNull(IDictionary<string, string> param, string name, string value)
        {
            if (value != null) param[name] = value;
        }

        private void addIfNotNull(IDictionary<string, string> param, string name, int? value)
        {
            if (value != null) param[name] = ToParameter(value.Value);
        }

        private void addIfNotNull(IDictionary<string, string> param, string name, long? value)
        {
            if (value != null) param[name] = ToParameter(value.Value);
        }

        private void addIfNotNull(IDictionary<string, string> param, string name, bool? value)
        {
            if (value != null) param[name] = ToParameter(value.Value);
        }

        #endregion

        #region Impl.

        /// <summary>
        /// A GET that reports a not-found error as success with default(T), which is null for a
        /// reference type such as Photo. A missing item therefore shows up as a null result rather
        /// than an error. Other failures pass through unchanged, and any other status becomes a
        /// cancellation.
        /// </summary>
        private IRxAsyncOperation<T> getOrNull<T>(IServerContext context, string url) where T : new()
        {
            var retOp = new DelegatingAsyncOperation<T>();

            var req = new SceneServerRequest<T>(context, Host, new Uri(url), requiresAuth: true);
            retOp.AttachCompleted(req.Begin(GetRequestHandler.Default, new JsonResponseHandler<T>()),
                op =>
                {
                    switch (op.Status)
                    {
                        case AsyncOperationStatus.Succeeded:
                            retOp.Succeeded(op.Result);
                            break;

                        case AsyncOperationStatus.Failed:
                            if (ServerUtil.GetErrorType(op.Error) == ServerErrorType.NotFound)
                            {
                                retOp.Succeeded(default(T));
                            }
                            else
                            {
                                retOp.Failed(op.Error);
                            }

                            break;

                        default:
                            retOp.Canceled();
                            break;
                    }
                });

            return retOp;
        }

        #endregion
    }
}
