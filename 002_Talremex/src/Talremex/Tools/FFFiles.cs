using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Threading.Tasks;
using System.Reflection;
using System.Text.RegularExpressions;
using Talremex.Tools.Unicode;

namespace Talremex.Tools {
	public class FFFiles {
		static public DirectoryInfo GetExcecutableDirInfo() {
			return GetExcecutableFileInfo().Directory;
		}

		static public FileInfo GetExcecutableFileInfo() {
			var fileInfo = new FileInfo( Assembly.GetEntryAssembly().Location );
			return fileInfo;
		}

		/// <summary>
		/// Existing target files are overwritten and extra files in the target are left as they
		/// are. The target is created even when the source is empty.
		/// </summary>
		static public void CopyDirectory( string sourceDirectory, string targetDirectory ) {
			var diSource = new DirectoryInfo( sourceDirectory );
			var diTarget = new DirectoryInfo( targetDirectory );

			Directory.CreateDirectory( diTarget.FullName );

			foreach ( FileInfo fi in diSource.GetFiles() )
				fi.CopyTo( Path.Combine( diTarget.FullName, fi.Name ), true );

			foreach ( DirectoryInfo diSourceSubDir in diSource.GetDirectories() ) {
				DirectoryInfo nextTargetSubDir = diTarget.CreateSubdirectory( diSourceSubDir.Name );
				CopyDirectory( diSourceSubDir.FullName, nextTargetSubDir.FullName );
			}
		}

		static public void DeleteDirectory( string target_dir, bool filesOnly = false ) {
			if ( !Directory.Exists( target_dir ) )
				return;
			string[] files = Directory.GetFiles( target_dir );
			string[] dirs = Directory.GetDirectories( target_dir );

			foreach ( string file in files ) {
				// A read-only attribute makes File.Delete throw, so attributes are reset first.
				File.SetAttributes( file, FileAttributes.Normal );
				File.Delete( file );
			}

			foreach ( string dir in dirs ) {
				// With filesOnly, files are removed at every depth but the whole folder tree
				// stays.
				FFFiles.DeleteDirectory( dir, filesOnly );
			}

			if ( !filesOnly && Directory.Exists( target_dir ) ) {
				// A non-recursive delete is enough here because the steps above have already
				// emptied the folder.
				Directory.Delete( target_dir, false );
			}
		}

		static public async Task RenameDirectory( string path, string name ) {
			var di = new DirectoryInfo( path );

			if ( di == null )
				throw new ArgumentNullException( "di", "Directory info to rename cannot be null" );

			if ( string.IsNullOrWhiteSpace( name ) )
				throw new ArgumentException( "New name cannot be null or blank", "name" );

			var maxRetry = 10;

			// Up to 11 attempts are made on any exception. The waits are 1 s, 2 s … 10 s, 55 s in
			// total, before the last exception is rethrown.
			for ( var i = 0; i <= maxRetry; i++ ) {
				try {
					di.MoveTo( Path.Combine( di.Parent.FullName, name ) );
					break;
				} catch ( Exception ) {
					if ( i >= maxRetry )
						throw;
					await Task.Delay( ( i + 1 ) * 1000 );
				}
			}
		}

		/// <summary>
		/// Errors in a folder or subfolder are swallowed and that branch is skipped. Each folder's
		/// own files come before those of its subfolders.
		/// </summary>
		static public List<string> FindFiles( string pathDir, string searchPettern ) {
			List<string> files = null;
			try {
				DirectoryInfo dir = new DirectoryInfo( pathDir );
				if ( !dir.Exists )
					return files;

				try {
					var s = dir.GetFiles( searchPettern );
					if ( s != null && s.Length > 0 )
						files = s.Select( f => f.FullName ).ToList();
				} catch { ; }

				DirectoryInfo[] dirs = dir.GetDirectories();
				foreach ( DirectoryInfo d in dirs ) {
					try {
						List<string> inner = FindFiles( d.FullName, searchPettern );
						if ( inner?.Count > 0 ) {
							if ( files == null )
								files = new List<string>();
							files.AddRange( inner );
						}
					} catch { ; }
				}
			} catch { ; } finally {
				if ( files == null )
					files = new List<string>();
			}
			return files;
		}

		/// <summary>
		/// The writer is not disposed because that would close the stream. The position is reset so
		/// readers start at the first byte.
		/// </summary>
		static public Stream getStringStream( string s ) {
			MemoryStream stream = new MemoryStream();
			StreamWriter writer = new StreamWriter( stream );
			writer.Write( s );
			writer.Flush();
			stream.Position = 0;
			return stream;
		}

		static public string ReadAllText( string filepath, Encoding enc = null ) {
			string str = "";
			// FileShare.ReadWrite lets a file be read while another process has it open for
			// writing.
			using ( FileStream fs = File.Open( filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) ) {
				if ( enc == null )
					using ( StreamReader sr = new StreamReader( fs ) ) {
						str = sr.ReadToEnd();
					}
				else
					using ( StreamReader sr = new StreamReader( fs, enc ) ) {
						str = sr.ReadToEnd();
					}
			}
			return str;
		}

		/// <summary>
		/// Returns "" on any failure, so a failure looks the same as an empty file.
		/// </summary>
		static public string getFileBytesInBase64( string filepath ) {

			FileStream fs = null;
			try {
				fs = new FileStream( filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
				byte[] imageData = new byte[ fs.Length ];
				fs.Read( imageData, 0, Convert.ToInt32( fs.Length ) );
				return Convert.ToBase64String( imageData );
			} catch ( Exception ) {
			} finally {
				fs?.Close();
			}

			return "";
		}

		/// <summary>
		/// The extension becomes the media subtype. "logo.png" gives "data:image/png;base64,…" and
		/// "x.svg" gives "data:image/svg+xml;base64,…".
		/// </summary>
		static public string getImageSrcHtmlBase64( string filepath ) {
			var bytes = getFileBytesInBase64( filepath );
			string imagestr = "";
			var ext = Path.GetExtension( filepath ).Replace( ".", "" );
			if ( ext == "svg" )
				imagestr = "+xml";
			return "data:image/" + ext + imagestr + ";base64," + bytes;
		}


		static public string saveFileBytesInBase64ToFile( string filepath, string filebytesInBase64 ) {

			FileStream fs = null;
			try {
				// CreateNew never overwrites, so an existing file yields "error".
				fs = new FileStream( filepath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite );
				var imageData = Convert.FromBase64String( filebytesInBase64 );
				fs.Write( imageData, 0, Convert.ToInt32( imageData.Length ) );
			} catch ( Exception ) {
				return "error";
			} finally {
				fs?.Close();
			}

			return "ok";
		}


		static public string ConvertFileToHtml( string filepath ) {
			try {
				// The extension match is case-sensitive: ".HTML" takes the default branch and is
				// escaped. Only htm and html are returned raw.
				switch ( new FileInfo( filepath ).Extension.TrimStart( '.' ) ) {
					case "htm":
					case "html":
						return FFFiles.ReadAllText( filepath );
					case "csv":
					case "qif":
					case "txt":
					case "xlms":
					default:
						return XMLEscape( FFFiles.ReadAllText( filepath ) );
				}
			} catch ( Exception ) {
				try {
					// When reading as text fails, the raw bytes are returned as escaped base64.
					// The last resort returns the error message.
					return XMLEscape( Convert.ToBase64String( File.ReadAllBytes( filepath ) ) );
				} catch ( Exception e ) {
					return "error converting file: " + e.Message;
				}
			}
		}

		/// <summary>
		/// Tried in order: BOM, then a UTF-8 check, then candidates from the installed input
		/// languages. The first candidate that passes every filter wins, otherwise
		/// Encoding.Default.
		/// </summary>
		static public Encoding GetEncoding( string filename, string include = "", string lng = "" ) {
			// Read the BOM
			var bom = new byte[ 4 ];
			using ( var file = new FileStream( filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) ) {
				// A file shorter than 4 bytes leaves zeros in the unread BOM slots.
				file.Read( bom, 0, 4 );
			}

			// Analyze the BOM
			if ( bom[ 0 ] == 0x2b && bom[ 1 ] == 0x2f && bom[ 2 ] == 0x76 ) return Encoding.UTF7;
			if ( bom[ 0 ] == 0xef && bom[ 1 ] == 0xbb && bom[ 2 ] == 0xbf ) return Encoding.UTF8;
			if ( bom[ 0 ] == 0xff && bom[ 1 ] == 0xfe ) return Encoding.Unicode; //UTF-16LE
			else if ( bom[ 0 ] == 0xfe && bom[ 1 ] == 0xff ) return Encoding.BigEndianUnicode; //UTF-16BE
			else if ( bom[ 0 ] == 0 && bom[ 1 ] == 0 && bom[ 2 ] == 0xfe && bom[ 3 ] == 0xff ) return Encoding.UTF32;

			if ( Utf8Checker.IsUtf8( filename ) )
				return Encoding.UTF8;

			Encoding badEncoding = null;
			// U+FFFD or \x80 in the decoded text marks a candidate that decoded badly.
			char[] replacementChars = { '\uFFFD', '\x80' };
			List<Encoding> goodEncodings = new List<Encoding>();
			// Each candidate reopens the file and decodes it in full.
			foreach ( var enc in getBestPossibleEncodings() ) {
				using ( var fdf = File.Open( filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) ) {
					bool mustInclude = include != "" && include != null;
					using ( var sr = new StreamReader( fdf, enc ) ) {
						var content = sr.ReadToEnd();

						if ( content != null ) {
							// A Hebrew encoding needs at least one Hebrew letter in the text, and
							// any other encoding needs at least one Latin letter.
							if ( enc.EncodingName.Contains( "Hebrew" ) && Regex.IsMatch( content, ".*[א-ת]+.*" ) == false )
								continue;
							if ( !enc.EncodingName.Contains( "Hebrew" ) && Regex.IsMatch( content, ".*[a-zA-Z]+.*" ) == false )
								continue;

							// A non-empty include string must appear in the decoded text.
							if ( mustInclude && !content.Contains( include ) )
								continue;

							var replacementCharExist = false;
							foreach ( var r in replacementChars ) {
								if ( content.Contains( r ) ) {
									replacementCharExist = true;
									break;
								}
							}
							if ( replacementCharExist )
								continue;

							goodEncodings.Add( enc );
						}
					}
				}
			}

			if ( goodEncodings.Count > 0 )
				return goodEncodings[ 0 ];
			if ( badEncoding != null )
				return badEncoding;
			return Encoding.Default;
		}

		/// <summary>
		/// The layout name before "(" is matched against encoding display names. "Hebrew
		/// (Standard)" gives "Hebrew", which adds every encoding whose name contains it. Layouts
		/// sharing a name add duplicates.
		/// </summary>
		static public List<Encoding> getBestPossibleEncodings() {
			var list = new List<Encoding>();
			foreach ( InputLanguage lang in InputLanguage.InstalledInputLanguages ) {
				string str = lang.LayoutName;

				if ( str == "US" )
					continue; // go back to Default ascii

				int pos = lang.LayoutName.IndexOf( "(" );
				if ( pos >= 0 ) {
					str = str.Substring( 0, pos ).Trim();
				}
				EncodingInfo[] info = Encoding.GetEncodings();
				foreach ( EncodingInfo inf in info ) {
					if ( inf.DisplayName.Contains( str ) ) {
						list.Add( inf.GetEncoding() );
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Null or empty input gives a single space, never "".
		/// </summary>
		static public string XMLEscape( string str ) {
			if ( str == null )
				return " "; // you cant use ""
			if ( str.Length == 0 ) // special workaround to also not allow empty strings
				return " ";
			return System.Security.SecurityElement.Escape( str );
		}

		static public string XMLUnEscape( string str ) {
			if ( str == null )
				return " ";
			if ( str.Length == 0 )
				return " ";
			return str.Replace( "&lt;", "<" ).Replace( "&gt;", ">" ).Replace( "&quot;", "\"" ).Replace( "&apos;", "'" ).Replace( "&amp;", "&" );
		}

		static public string URLEscape( string str ) {
			// used for URLEncoding the parameter of an JSON URL
			var str2 = System.Uri.EscapeDataString( str );
			return URLParameterCustomEscape( str2 );
		}

		/// <summary>
		/// Turns "0x" and "0X" into placeholders. For example, "0x1F" becomes "__Zerox__1F", and
		/// URLParameterCustomUnEscape reverses it.
		/// </summary>
		static public string URLParameterCustomEscape( string str ) {
			if ( str == null ) // just in case pass ""
				return "";
			if ( str.Length == 0 ) // special workaround to also not allow empty strings
				return "";
			return str.Replace( "0x", "__Zerox__" ).Replace( "0X", "__ZeroX__" );
		}

		static public string URLParameterCustomUnEscape( string str ) {
			if ( str == null )
				return "";
			if ( str.Length == 0 )
				return "";
			return str.Replace( "__Zerox__", "0x" ).Replace( "__ZeroX__", "0X" );
		}

		#region zipping

		static public void CompressFolderToZipFile( string srcFolderPath, string dstZipFilePath, string password = null ) {
			// create zip file
			FileStream fsOut = File.Create( dstZipFilePath );
			ZipOutputStream zipStream = new ZipOutputStream( fsOut );

			// 0-9, 9 being the highest level of compression
			zipStream.SetLevel( 3 );
			zipStream.Password = password;  // optional. Null is the same as not setting.

			// offset of folder to extract - we don't want the folder itself to be in the zip file, only it's contents.
			int folderOffset = srcFolderPath.Length + ( srcFolderPath.EndsWith( "\\" ) ? 0 : 1 );

			CompressFolder( srcFolderPath, zipStream, folderOffset );
			// Makes Close also close the file stream.
			zipStream.IsStreamOwner = true;
			zipStream.Close();
		}

		private static void CompressFolder( string path, ZipOutputStream zipStream, int folderOffset ) {
			// Compress Files/Items
			string[] files = Directory.GetFiles( path );
			foreach ( string filename in files ) {
				FileInfo fi = new FileInfo( filename );
				string entryName = filename.Substring( folderOffset ); // Makes the name in zip based on the folder
				entryName = ZipEntry.CleanName( entryName ); // Removes drive from name and fixes slash direction
				ZipEntry newEntry = new ZipEntry( entryName );
				newEntry.DateTime = fi.LastWriteTime; // Note the zip format stores 2 second granularity
				newEntry.Size = fi.Length;

				zipStream.PutNextEntry( newEntry );         // Stream the file and include it in the zip

				byte[] buffer = new byte[ 4096 ];
				using ( FileStream streamReader = File.OpenRead( filename ) ) {
					StreamUtils.Copy( streamReader, zipStream, buffer );
				}
				zipStream.CloseEntry();
			}

			// Calling recursively
			string[] folders = Directory.GetDirectories( path );
			foreach ( string folder in folders ) {
				CompressFolder( folder, zipStream, folderOffset );
			}
		}

		// Used to  extract a Zip file:
		static public void ExtractZipFile( string archiveFilenameIn, string outFolder, string password = null ) {
			ZipFile zf = null;
			try {
				FileStream fs = File.OpenRead( archiveFilenameIn );
				zf = new ZipFile( fs );
				if ( !String.IsNullOrEmpty( password ) ) {
					zf.Password = password;     // AES encrypted entries are handled automatically
				}
				// The trailing separator keeps "C:\out" from accepting paths under "C:\output" as
				// a prefix match.
				string baseFolder = Path.GetFullPath( string.IsNullOrEmpty( outFolder ) ? "." : outFolder );
				if ( !baseFolder.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
					baseFolder += Path.DirectorySeparatorChar;
				foreach ( ZipEntry zipEntry in zf ) {
					if ( !zipEntry.IsFile ) {
						continue;           // Ignore directories
					}
					String entryFileName = zipEntry.Name;

					String fullZipToPath = Path.GetFullPath( Path.Combine( outFolder, entryFileName ) );
					// Entries such as "..\x" that resolve outside the output folder are skipped.
					if ( !fullZipToPath.StartsWith( baseFolder, StringComparison.OrdinalIgnoreCase ) ) {
						continue;           // Ignore entries that resolve outside the output folder
					}

					byte[] buffer = new byte[ 4096 ];       // 4K is optimum
					Stream zipStream = zf.GetInputStream( zipEntry );

					string directoryName = Path.GetDirectoryName( fullZipToPath );
					if ( directoryName.Length > 0 )
						Directory.CreateDirectory( directoryName );

					// Unzip file in buffered chunks. This is just as fast as unpacking to a buffer the full size
					// of the file, but does not waste memory.
					// The "using" will close the stream even if an exception occurs.
					using ( FileStream streamWriter = File.Create( fullZipToPath ) ) {
						StreamUtils.Copy( zipStream, streamWriter, buffer );
					}
				}
			} finally {
				if ( zf != null ) {
					zf.IsStreamOwner = true; // Makes close also shut the underlying stream
					zf.Close(); // Ensure we release resources
				}
			}
		}

		/// <summary>
		/// Returns false only when no entry has exactly that name; other failures throw. An
		/// existing destination is overwritten.
		/// </summary>
		static public bool ExtractSingleFileFromZip( string zipfilepath, string fileName, string dstpath, string password = null ) {
			ZipFile zf = null;
			try {
				using ( FileStream fs = new FileStream( zipfilepath, FileMode.Open, FileAccess.Read ) ) {
					using ( zf = new ZipFile( fs ) ) {

						if ( !String.IsNullOrEmpty( password ) ) {
							zf.Password = password;     // AES encrypted entries are handled automatically
						}

						ZipEntry entry = zf.GetEntry( fileName );
						if ( entry == null )
							return false;

						using ( Stream zipStream = zf.GetInputStream( entry ) ) {

							byte[] buffer = new byte[ 4096 ];       // 4K is optimum

							using ( FileStream streamWriter = File.Create( dstpath ) ) {
								StreamUtils.Copy( zipStream, streamWriter, buffer );
							}
						}
					}
				}
			} finally {
				if ( zf != null ) {
					zf.IsStreamOwner = true; // Makes close also shut the underlying stream
					zf.Close(); // Ensure we release resources
				}
			}
			return true;
		}

		#endregion
	}
}
