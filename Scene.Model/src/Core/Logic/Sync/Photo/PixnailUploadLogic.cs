/*
 * Uploads one locally stored pixnail image to the server and records the server's identity for it
 * in the local database. Each database step runs as a queued write in a transaction that re-reads
 * the row by `_pixnailId`, so deletion or an upload done elsewhere ends the logic at any stage.
 * The flow runs: check and mark the row, load the local image file, send the create request, then
 * store the server id. A missing or unusable image triggers a bounded number of populate attempts
 * through the host, each of which restarts the flow from the top. A server BadRequest leads to a
 * validity check that either reloads the image or rebuilds it.
 */
using Zalritia.Common;
using Scene.Model.Core.Db.Entities;
using Scene.Model.Core.Entities;
using Scene.Model.Core.Util;
using Scene.Model.Image;
using Scene.Model.Server;
using Scene.Model.Server.Values;
using Scene.Model.Values;
using Scene.Model.Util;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Zalritia.Common.Async;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Model.Core.Db.Mappers;

namespace Scene.Model.Core.Logic.Sync.Photo {
	/// <summary>
	/// Completes with the pixnail entity once it is known to exist on the server.
	/// </summary>
	public class PixnailUploadLogic : ModelLogicBase<IPixnailRef, ISyncLogicHost> {
		/// <summary>
		/// Host contract that adds the populate operation `retryPopulate` calls to regenerate
		/// missing pixnail data.
		/// </summary>
		public interface IHost : ISyncLogicHost, IBasicLogicHost, IAsyncCompositeLogicHost {
			IRxAsyncOperation<IPixnailRef> PopulatePixnail( int pixnailId, TaskPriority priority );
		}

		/// <summary>
		/// Used with `&lt;=` in `canRetryPopulate`, so up to three populate attempts are allowed:
		/// counts 0, 1 and 2 pass, and 3 does not.
		/// </summary>
		private const int PopulateRetryMax = 2;

		private readonly int _pixnailId;
		private readonly IModelServerPhotoAccessor _server;
		private readonly IModelImageAccessor _image;

		private DbPixnail _pixnail;
		private RnPixnail _serverPixnail;
		/// <summary>
		/// Opened local image file that is passed to the server call; it is released when replaced,
		/// after a successful upload, and in `OnCompleted`.
		/// </summary>
		private IInputFileRef _pixnailData;
		/// <summary>
		/// Incremented by every populate attempt, including those started from `RecreatePixnail`,
		/// and compared against `PopulateRetryMax`.
		/// </summary>
		private int _populateTried;
		/// <summary>
		/// Counts BadRequest recoveries in `BeginUploadPixnail`, which stop after three.
		/// </summary>
		private int _retryCount;

		public PixnailUploadLogic(
			IHost host,
			IModelServerPhotoAccessor server,
			IModelImageAccessor image,
			int pixnailId,
			TaskPriority priority )
				: base( host, priority ) {
			_pixnailId = pixnailId;
			_server = server;
			_image = image;
		}
		protected override void OnCompleted() {
			// Releases any image file still held if the logic ends before a successful upload has
			// cleared it.
			_pixnailData = _pixnailData.SafeDispose();

			base.OnCompleted();
		}

		protected override void BeginExecute() {
			BeginUploadOrPopulate();
		}

		protected void BeginUploadOrPopulate() {
			QueueWriteVoid( UploadOrPopulate, "UploadOrPopulate", Priority );
		}
		protected virtual void UploadOrPopulate() {
			var mapper = Host.Pixnail;

			using ( var tran = BeginTransaction() ) {
				_pixnail = mapper.GetPixnailById( _pixnailId );
				if ( _pixnail == null ) {
					Failed( new ModelDeletedException() );
					return;
				}

				if ( _pixnail.IsInServer ) {
					Succeeded( _pixnail );
					return;
				}

				// Statuses at or after `Failed` in enum order are reset to `Uploading`, so a
				// previously failed upload is attempted again. Earlier statuses are left as they
				// are.
				if ( _pixnail.UploadStatus >= PixnailUploadStatus.Failed ) {
					_pixnail.UpdateUploadStatus( mapper, PixnailUploadStatus.Uploading );
				}

				tran.Commit();
			}

			// `Uploading` means local data should be ready to read. Any other status means the
			// image is still being prepared, so a populate is requested instead while attempts
			// remain.
			if ( _pixnail.UploadStatus == PixnailUploadStatus.Uploading ) {
				BeginGetLocalPixnail();
			}
			else if ( !canRetryPopulate() ) {
				// population retry count exceeds limit
				Failed( new ImageUnavailableException( true ) );
			}
			else {
				retryPopulate();
			}
		}

		private void retryPopulate() {
			Interlocked.Increment( ref _populateTried );

			// When the populate completes, the whole flow restarts from the database check rather
			// than continuing here. `UploadOrPopulate` then decides again from the refreshed row.
			var op = ( (IHost) Host ).PopulatePixnail( _pixnailId, Priority );
			SetCurrentOperation( op );
			op.Completed += () => {
				BeginUploadOrPopulate();
			};
		}

		private bool canRetryPopulate() {
			return _populateTried <= PopulateRetryMax;
		}




		protected void BeginGetLocalPixnail() {
			var retOp = new DelegatingAsyncOperation<object>();
			SetCurrentOperation( retOp );
			// `retOp` stands in as the current operation while the image loads. It is completed
			// before the next stage starts, so that stage can install its own operation.
			retOp.AttachCompleted(
				_image.GetPixnail( _pixnail, PhotoImageLevel.Pixnail, true, Priority ),
				op => {
					switch ( op.Status ) {
						case AsyncOperationStatus.Succeeded:
							retOp.Succeeded( null );

							// ensure to close previous one
							Interlocked.Exchange( ref _pixnailData, op.Result ).SafeDispose();
							BeginUploadPixnail();
							break;
						case AsyncOperationStatus.Failed:
							LogUtil.Info( Log, op.Error, "Failed to get Pixnail. id={0}/{1}", _pixnail.SysId, _pixnail.LocalId );

							// Only an unavailable image with populate attempts left is recovered
							// by rebuilding. Any other error fails the logic.
							if ( op.Error is ImageUnavailableException && canRetryPopulate() ) {
								// can populate
								retOp.Succeeded( null );
								BeginRecreatePixnail();
							}
							else {
								retOp.Failed( op.Error );
							}
							break;
						default:
							retOp.Canceled();
							break;
					}
				} );
		}
		protected void BeginRecreatePixnail() {
			QueueWriteVoid( RecreatePixnail, "RecreatePixnail", Priority );
		}
		protected virtual void RecreatePixnail() {
			var mapper = Host.Pixnail;

			using ( var tran = BeginTransaction() ) {
				_pixnail = mapper.GetPixnailById( _pixnailId );
				if ( _pixnail == null ) {
					Failed( new ModelDeletedException() );
					return;
				}
				if ( _pixnail.IsInServer ) {
					Succeeded( _pixnail );
					return;
				}
				// Clears the pixnail level from local availability and moves the status back to
				// `Preparing`. The following populate will then regenerate the file.
				_pixnail.UpdateLocalAvailability(
					mapper,
					ModelExtensions.Remove( PhotoImageLevel.Pixnail, _pixnail.LocalAvailability ),
					PixnailUploadStatus.Preparing );

				tran.Commit();
			}

			retryPopulate();
		}

		protected void BeginUploadPixnail() {
			var createReq = new RnPixnailCreateRequest() {
				Digest = _pixnail.Digest,
				FileName = _pixnail.FileName,
				DateTaken = _pixnail.DateTaken,

				ImportClientType = _pixnail.ImportClientType,
				ImportClientName = _pixnail.ImportClientName,
				ImportSourceType = _pixnail.ImportSourceType,
				ImportSourceName = _pixnail.ImportSourceName,
				ImportSourcePath = _pixnail.ImportSourcePath,

				OriginalFileSize = _pixnail.FileSize > 0 ? (long?) _pixnail.FileSize : null,
				OriginalFileProperty = _pixnail.ClientProperty,

				OriginalImageWidth = _pixnail.Width > 0 ? (int?) _pixnail.Width : null,
				OriginalImageHeight = _pixnail.Height > 0 ? (int?) _pixnail.Height : null,

				ExifIsoSensitivity = _pixnail.ExifISOSensitivity,
				ExifExposureTime = _pixnail.ExifExposureTime,

				ExifFNumber = _pixnail.ExifFNumber != null ? ( _pixnail.ExifFNumber.Value / 10.0 ).ToString( "F1", CultureInfo.InvariantCulture ) : null,

				ExifFlash = _pixnail.ExifFlash != null ? (int?) ( _pixnail.ExifFlash ) : null,
				ExifAutoWhiteBalance = _pixnail.ExifAutoWhiteBalance,
				ExifExposureBiasValue = _pixnail.ExifExposureBiasValue,
				ExifCameraMakerName = _pixnail.ExifCameraMakerName,
				ExifCameraModel = _pixnail.ExifCameraModel,
				ExifFocalLength = _pixnail.ExifFocalLength
			};

			var op = _server.CreatePixnail( CurrentAccount, _pixnailData, createReq, Priority );
			SetCurrentOperation( op, e => {
				// A BadRequest may mean the file itself is broken. While fewer than three
				// recoveries have happened, the file is checked: a valid image is reloaded and
				// re-sent, and an invalid one is rebuilt.
				if ( _retryCount < 3 && ServerException.GetErrorType( e ) == ServerErrorType.BadRequest ) {
					Interlocked.Increment( ref _retryCount );

					Log.Info( "Pixnail is broken? Id={0}/{1}, Cause={2}", _pixnail.SysId, _pixnail.LocalId, UserException.GetRawError( e ) );

					Stream s = null;
					try {
						s = _pixnailData.Open();
						if ( _image.IsValidImageSync( s ) ) {
							Log.Info( "Pixnail is valid and retry. Id={0}/{1}", _pixnail.SysId, _pixnail.LocalId );
							BeginGetLocalPixnail();
						}
						else {
							Log.Info( "Pixnail is not valid and create. Id={0}/{1}", _pixnail.SysId, _pixnail.LocalId );
							BeginRecreatePixnail();
						}
						return;
					}
					catch ( Exception ex ) {
						LogUtil.Debug( Log, ex, "Pixnail validity check failed. Id={0}/{1}", _pixnail.SysId, _pixnail.LocalId );
					}
					finally {
						s.SafeDispose();
					}

					BeginCheckPixnailValidity( e );
					return;
				}

				Failed( e );
			} );
			op.Completed += () => {
				if ( op.IsSucceeded ) {
					_serverPixnail = op.Result;
					// The file is no longer needed once the server has accepted it.
					Interlocked.Exchange( ref _pixnailData, null ).SafeDispose();

					BeginUpdateLocal();
				}
			};
		}
		protected virtual void BeginCheckPixnailValidity( Exception serverError ) {
			var op = _image.IsValidPixnail( _pixnail, PhotoImageLevel.Pixnail, Priority );
			SetCurrentOperation( op, e => {
				LogUtil.Info( Log, e, "IsValidPixnail failed. Id={0}/{1}", _pixnail.SysId, _pixnail.LocalId );
				// A failed validity check reports the original server error, not the check's own
				// error.
				Failed( serverError );
			} );
			op.Completed += () => {
				if ( op.IsSucceeded ) {
					if ( op.Result ) {
						Log.Info( "IsValidPixnail=true and retry. Id={0}/{1}", _pixnail.SysId, _pixnail.LocalId );
						BeginGetLocalPixnail();
					}
					else {
						Log.Info( "IsValidPixnail=false and create. Id={0}/{1}", _pixnail.SysId, _pixnail.LocalId );
						BeginRecreatePixnail();
					}
				}
			};
		}




		protected void BeginUpdateLocal() {
			QueueWriteVoid( UpdateLocal, "UpdateLocal", Priority );
		}
		protected virtual void UpdateLocal() {
			var mapper = Host.Pixnail;

			using ( var tran = BeginTransaction() ) {
				_pixnail = mapper.GetPixnailById( _pixnailId );
				if ( _pixnail == null ) {
					Failed( new ModelDeletedException() );
					return;
				}
				if ( _pixnail.IsInServer ) {
					Succeeded( _pixnail );
					return;
				}

				// If another local row already holds this server id, photos are repointed to that
				// row and this row is treated as merged away. The transaction is committed before
				// the failure is reported.
				var curr = mapper.GetPixnailByServerId( _serverPixnail.Id );
				if ( curr != null && curr.SysId != _pixnail.SysId ) {
					SyncUtil.UpdatePhotoPixnail( Host.Photo, mapper, _pixnail.SysId, curr );
					tran.Commit();
					Failed( new ModelDeletedException() { IsMerged = true } );
					return;
				}

				_pixnail.UpdateServerProperties(
					mapper,
					_serverPixnail.Id,
					ModelUtil.ParseLongDateUtcOrNull( _serverPixnail.Origin == null ? null : _serverPixnail.Origin.ImportedAtString ),
					PixnailUploadStatus.Uploaded,
					PixnailAction.CheckDelete );

				tran.Commit();
			}

			Succeeded( _pixnail );
		}
	}
}
