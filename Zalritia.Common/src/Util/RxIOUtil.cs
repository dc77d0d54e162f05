/*
 * File system helpers for copying streams and directory trees, toggling the read-only attribute,
 * and deleting files and directories. ForceDeleteFile clears the read-only flag before deleting,
 * and the directory copy and both recursive deletes build on it. The cancellable
 * ForceDeleteDirectory checks its handle between entries and returns false when cancelled.
 */
using Zalritia.Common.Logging;

using System;
using System.IO;

namespace Zalritia.Common.Util
{
    public static class RxIOUtil
    {
		/// <exception cref="ArgumentNullException"></exception>
		public static void CopyTo( Stream src, Stream dst )
		{
			if ( Object.ReferenceEquals( null, src ) )
				throw new ArgumentNullException( "src" );
			if ( Object.ReferenceEquals( null, dst ) )
				throw new ArgumentNullException( "dst" );

			// Copies in 4096-byte chunks from the source's current position until Read returns 0,
			// writing only the bytes actually read, then flushes the destination.
			byte[] buffer = new byte[ 4 * 1024 ]; // 4096
			while ( true )
			{
				int read = src.Read( buffer, 0, buffer.Length );
				if ( read <= 0 )
					break;

				dst.Write( buffer, 0, read );
			}
			dst.Flush();
		}

		public static void CopyDirectoryTo( string srcDir, string dstDir, bool overwrite )
		{
			if ( Object.ReferenceEquals( null, srcDir ) )
				throw new ArgumentNullException( "srcDir" );
			if ( Object.ReferenceEquals( null, dstDir ) )
				throw new ArgumentNullException( "dstDir" );
			if ( ! Directory.Exists( srcDir ) )
				throw new DirectoryNotFoundException( srcDir );

			// CreateDirectory succeeds when the directory already exists, so copying into an
			// existing tree is allowed.
			Directory.CreateDirectory( dstDir );
			copyDirectoryToImpl( srcDir, dstDir, overwrite );
		}
		private static void copyDirectoryToImpl( string srcDir, string dstDir, bool overwrite )
		{
			foreach ( string f in Directory.EnumerateFiles( srcDir, "*", SearchOption.TopDirectoryOnly ) )
			{
				var dstPath = Path.Combine( dstDir, Path.GetFileName(f) );
				// With overwrite false an existing target file is kept and skipped. With overwrite
				// true it is deleted first, read-only or not, because File.Copy without an
				// overwrite flag throws when the target exists.
				if ( File.Exists( dstPath ) )
				{
					if ( ! overwrite )
						continue;
					ForceDeleteFile( dstPath );
				}
				File.Copy( f, Path.Combine( dstDir, Path.GetFileName(f) ) );
			}
			// Subdirectories are created and then copied recursively, depth first, after the files
			// at this level.
			foreach ( string d in Directory.EnumerateDirectories( srcDir, "*", SearchOption.TopDirectoryOnly ) )
			{
				var newDstDir = Path.Combine( dstDir, Path.GetFileName(d) );
				Directory.CreateDirectory( newDstDir );
				copyDirectoryToImpl( d, newDstDir, overwrite );
			}
		}

		public static void SetReadOnly( string path, bool readOnly )
		{
			if ( path == null )
				throw new ArgumentNullException( "path" );

			var atts = File.GetAttributes( path );
			// The attributes are written back only when the read-only bit actually changes.
			if ( readOnly )
			{
				if ( (atts & FileAttributes.ReadOnly) == FileAttributes.ReadOnly )
					return;
				atts |= FileAttributes.ReadOnly;
			}
			else
			{
				if ( (atts & FileAttributes.ReadOnly) != FileAttributes.ReadOnly )
					return;
				atts &= ~ FileAttributes.ReadOnly;
			}
			File.SetAttributes( path, atts );
		}

		public static bool IsReadOnly( string path )
		{
			if ( path == null )
				throw new ArgumentNullException( "path" );
			return ( File.GetAttributes( path ) & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly;
		}

        public static void ForceDeleteFile( string path )
        {
			if ( path == null )
				throw new ArgumentNullException( "path" );
			if ( ! File.Exists( path ) )
				return;

			SetReadOnly( path, false );
			File.Delete( path );
        }

		public static void ForceDeleteDirectory( string path )
        {
			if ( path == null )
				throw new ArgumentNullException( "path" );
			if ( ! Directory.Exists( path ) )
				return;

			try
			{
				Directory.Delete( path, true );
			}
			catch
			{
				// If the plain recursive delete throws, the tree is deleted again bottom-up with
				// read-only flags cleared on each file and directory.
				deleteDirectoryRecursively( path );
			}
		}
		private static void deleteDirectoryRecursively( string path )
		{
			// delete files
			foreach ( string f in Directory.EnumerateFiles( path, "*", SearchOption.TopDirectoryOnly ) )
				ForceDeleteFile( f );
			// delete sub dirs
			foreach ( string d in Directory.EnumerateDirectories( path, "*", SearchOption.TopDirectoryOnly ) )
				deleteDirectoryRecursively( d );
			// delete it-self
			SetReadOnly( path, false );
			Directory.Delete( path, true );
		}

		/// <exception cref="System.ArgumentNullException" />
		public static bool ForceDeleteDirectory( string path, ICancelHandle cancel )
		{
			if ( path == null )
				throw new ArgumentNullException( "path" );
			// Without a handle this falls back to the non-cancellable delete and reports true.
			if ( cancel == null )
			{
				ForceDeleteDirectory( path );
				return true;
			}
			if ( cancel.IsCanceling )
				return false;

			// A missing directory counts as deleted and gives true.
			return Directory.Exists( path ) ? deleteDirectoryRecursively( path, cancel ) : true;
		}
		private static bool deleteDirectoryRecursively( string path, ICancelHandle cancel )
		{
			// Cancellation is checked on entry and after each file, and a false result from a
			// subdirectory stops at once. A cancelled call can leave the tree partly deleted.
			if ( cancel.IsCanceling )
				return false;

			// delete files
			foreach ( string f in Directory.EnumerateFiles( path, "*", SearchOption.TopDirectoryOnly ) )
			{
				ForceDeleteFile( f );
				if ( cancel.IsCanceling )
					return false;
			}
			// delete sub dirs
			foreach ( string d in Directory.EnumerateDirectories( path, "*", SearchOption.TopDirectoryOnly ) )
			{
				if ( ! deleteDirectoryRecursively( d, cancel ) )
					return false;
			}
			// delete it-self
			SetReadOnly( path, false );
			Directory.Delete( path, true );
			return true;
		}
    }

}
