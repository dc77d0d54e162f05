using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using Zalritia.Common;
using Zalritia.Common.Data;
using Zalritia.Common.Data.Impl;
using Zalritia.Common.Data.Sql;
using Zalritia.Common.Logging;
using Zalritia.Common.Util;
using Scene.Boot.Migration;
using Scene.Model;
using Scene.Resources;

namespace Scene.Boot
{
	/// <summary>
	/// データベースの初期化
	/// </summary>
	public class SQLiteTask : BootTaskBase
	{
		#region Fields

		private BootTaskContext _context;
		private string _dbPath;

		#endregion // Fields

		#region Constructors

		public SQLiteTask(BootTaskContext context, string dbPath)
		{
			_context = context;
			_dbPath = dbPath;
		}

		#endregion // Constructors

		#region BootTaskBase Members

		protected override void DoExecute()
		{
			var db = new SQLiteDatabase("Data Source=\"" + _dbPath + "\";Pooling=true;Default IsolationLevel=ReadCommitted;");
			var dcf = new DataContextFactory(db);

			// オープンしてみて問題があるなら削除や初期化を行う
			IDataContext dc = null;
			BootException initException = null;
			if(File.Exists(_dbPath)) {
				// 既存のDBファイルがある
				bool needUpgrade = false;
				// -1 is the code shown in the error messages when no SQLiteException supplied one.
				SQLiteErrorCode fallbackErrorCode = (SQLiteErrorCode)(-1);

				try {
					// PRAGMA user_version でスキーマバージョンを読める。
					// http://www.sqlite.org/pragma.html#pragma_user_version
					dc = dcf.Create();
					var schemaVersion = dc.Execute(delegate(ISqlStatement stmt, ISqlDialect _) {
						stmt.Sql = "PRAGMA user_version";
						using(var rdr = stmt.ExecuteReader()) {
							if(rdr.Read() == false) {
								Log.Info("No version");
								return 0;
							}

							return rdr.GetInt32(0);
						}
					});

					// Version 0 returns nothing from this block, so it falls through to the
					// "OpenDb failed" path below, where the file is deleted and re-created.
					if(schemaVersion == 0) {
						// 0は新規
					} else if(schemaVersion == 1) {
						// DB利用可能。1以外は知らん
						Log.Debug("SQLite initialized. schema={0}", schemaVersion);
						initAccount(dc);
						_context.Database = db;
						return;
					} else if(schemaVersion > 1) {
						// ダウングレードは受容できない
						throw new UserException(ModelNet40Texts.Boot_Data_NoDowngrade);
					} else {
						// スキーマバージョンが読めた場合はマイグレーションを実行
						needUpgrade = true;

						// マイグレーションのためにいったん閉じる
						dc = dc.SafeDispose();

						// マイグレーション
						if(OnVersionMismatch(db, dcf, schemaVersion)) {
							// アップグレードが成功したら終了
							dc = dcf.Create();
							initAccount(dc);
							_context.Database = db;
							return;
						}
						// アップグレードに失敗した場合、既存のファイルを消す
					}

				} catch(BootException ex) {
					Log.Error(ex, "InitDb failed.");
					initException = ex;
				} catch(UserException ex) {
					// 起動失敗の例外はそのまま投げる
					Log.Error(ex, "Failed to open database. path={0}", _dbPath);
					throw;
				} catch(Exception ex) {
					// その他の例外はDBを新規作成する
					var sqlEx = ex as SQLiteException;
					if(sqlEx != null) {
						Log.Error(ex, "Failed to open database. path={0}, code={1}", _dbPath, sqlEx.ResultCode);
						fallbackErrorCode = sqlEx.ResultCode;
					} else {
						Log.Error(ex, "Failed to open database. path={0}", _dbPath);
					}
				} finally {
					dc = dc.SafeDispose();
				}

				// 修復失敗
				if(initException != null) {
					_context.ShowErrorAndWait(ModelTexts.Caption_FatalError, initException.Message);
				} else if(needUpgrade) {
					Log.Error("Upgrade failed.");
					_context.ShowErrorAndWait(ModelTexts.Caption_FatalError, ModelNet40Texts.Boot_Data_MigrationError.SafeFormat(fallbackErrorCode));
				} else {
					Log.Error("OpenDb failed.");
					_context.ShowErrorAndWait(ModelTexts.Caption_FatalError, ModelNet40Texts.Boot_Data_OpenError.SafeFormat(fallbackErrorCode));
				}

				// とりあえず DB ファイルを消す
				SQLiteConnection.ClearAllPools();
				RxIOUtil.ForceDeleteFile(_dbPath);
			} else {
				Log.Info("Creating new database.at={0}", _dbPath);
			}

			// 新規作成
			try {
				dc = dcf.Create();
				executeResourceSql(dc, "CreateTables.sql");
				executeResourceSql(dc, "CreateIndexes.sql");
				updateSchemaVersion(dc, 1);

				_context.Database = db;
				_context.IsNew = true;
			} catch(SQLiteException ex) {
				Log.Warn(ex, "Failed to create database at {0}. code={1}", _dbPath, ex.ResultCode);

				// 新規作成に失敗
				throw new ModelException(ModelNet40Texts.Boot_Data_CreateError.SafeFormat(Path.GetDirectoryName(_dbPath), ex.ResultCode), ex);
			} finally {
				dc.SafeDispose();
			}
		}

		/// <summary>
		/// Sets AccountId from the single Account row. More than one row throws B001, a client row
		/// that is missing throws B002, and one whose uniqueDeviceId differs from this device by
		/// ordinal comparison throws B003. An id that ModelConstants.IsValidSysId rejects sets
		/// AccountId to -1 and skips the client check.
		/// </summary>
		private void initAccount(IDataContext dc)
		{
			dc.Execute<object>(delegate(ISqlStatement stmt, ISqlDialect sql) {
				initAccount(stmt, sql);
				return null;
			});
		}

		private void initAccount(ISqlStatement stmt, ISqlDialect sql)
		{
			new NativeSql("SELECT sysId,clientId FROM Account").CreateBuilder(stmt, sql).Build();
			int id = -1;
			int clientId = -1;
			using(var rdr = stmt.ExecuteReader()) {
				while(rdr.Read()) {
					if(id != -1) {
						throw new BootException(ModelNet40Texts.Boot_Data_InvalidAccount.SafeFormat("B001"));
					}
					id = rdr.GetInt32(0);
					clientId = rdr.GetInt32(1);
				}
			}

			if(ModelConstants.IsValidSysId(id) == false) {
				_context.AccountId = -1;
				return;
			}

			// The statement is reused for the second query, so it is reset first.
			stmt.Reset();
			new NativeSql("SELECT uniqueDeviceId FROM Client WHERE sysId=$id$")
				.CreateBuilder(stmt, sql)
				.SetParameter("id", clientId, DataType.Int32).Build();

			using(var rdr = stmt.ExecuteReader()) {
				if(rdr.Read() == false) {
					throw new BootException(ModelNet40Texts.Boot_Data_InvalidAccount.SafeFormat("B002"));
				} else {
					var deviceId = rdr.GetString(0);
					if(string.Equals(_context.UniqueDeviceId, deviceId, StringComparison.Ordinal) == false) {
						throw new BootException(ModelNet40Texts.Boot_Data_InvalidAccount.SafeFormat("B003"));
					}
				}
			}

			_context.AccountId = id;
		}

		/// <summary>
		/// Splits the resource text at each ';' and runs every non-blank piece as a separate
		/// statement. "CREATE TABLE a(x); CREATE INDEX i ON a(x)" runs two statements; the second
		/// has no terminator and goes through the trailing-text branch.
		/// </summary>
		private void executeResourceSql(IDataContext dc, string resource)
		{
			Perf.Skip();

			Log.Info("Executing {0}", resource);
			var reader = typeof(SQLiteTask).Assembly.GetManifestResourceStream("Scene.Resources.sql." + resource);
			string tmp;
			using(var sr = new StreamReader(reader, RxStringUtil.UTF8NoBOM, true)) {
				tmp = sr.ReadToEnd();
			}

			Perf.Step("ResourceSql Read-{0}", resource);
			// セミコロン毎にコマンド実行する
			for(int i = 0; ; ) {
				var terminator = tmp.IndexOf(';', i);
				if(terminator < 0) {
					// 最後のステートメントの終わりに";"を省略するケース
					var last = tmp.Substring(i).Trim();
					if(last.Length > 0) {
						executeSql(dc, last);
					}
					break;
				}

				var sql = tmp.Substring(i, terminator - i).Trim();
				i = terminator + 1;
				if(sql.Length > 0) {
					executeSql(dc, sql);
				}
			}
			Perf.Step("ResourceSql Execute-{0}", resource);
		}

		private void executeSql(IDataContext dc, string sql)
		{
			dc.Execute<int>(delegate(ISqlStatement stmt, ISqlDialect _) {
				stmt.Sql = sql;
				return stmt.ExecuteNonQuery();
			});
		}

		/// <summary>
		/// The migration and the user_version update run in one transaction. The commit is reached
		/// only when both succeed, and any exception is logged and reported as false.
		/// </summary>
		protected virtual bool OnVersionMismatch(SQLiteDatabase db, IDataContextFactory dcf, int oldVersion)
		{
			// 現在のスキーマのマイグレーション処理を見つける
			var logic = FindMigrationLogic(db, oldVersion);
			if(logic != null) {
				_context.BeginUpgrade();
				try {
					// トランザクション内でマイグレーションを実行する
					using(var dc = dcf.Create()) {
						dc.BeginTransaction();
						logic.Migrate(dc);
						updateSchemaVersion(dc, logic.SchemaVersion);
						dc.CommitTransaction();
					}

					// マイグレーション成功
					return true;
				} catch(Exception ex) {
					// マイグレーション失敗
					Log.Error(ex, "Failed to update db schema to {0}", oldVersion);
				}
			}

			return false;
		}

		private void updateSchemaVersion(IDataContext ctx, int version)
		{
			ctx.Execute(delegate(ISqlStatement stmt, ISqlDialect sql) {
				// The version is an int, so the concatenated text holds only its digits.
				stmt.Sql = "PRAGMA user_version = " + version;
				stmt.ExecuteNonQuery();
				return true;
			});
		}

		protected virtual IDataSchemaMigrationLogic FindMigrationLogic(SQLiteDatabase db, int oldVersion)
		{
			var logic = new CompositeDataMigrationLogic(1);
			if(logic.LogicCount <= 0) {
				return null;
			}
			return logic;
		}

		#endregion
	}
}
