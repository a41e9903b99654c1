/*
 * Base class for cloud back ends. A subclass provides a CloudStorage with basic file operations,
 * and this class builds a change-sync protocol on top of them in a "sync" folder.
 * ClientSyncDeltaUD takes a lock file, reads change files listed in index JSON files newer than
 * the client's last server timestamp, uploads the client's own change under the current index
 * timestamp, and rolls the index into numbered files once it holds 10 entries. The last-sync
 * timestamps are stored locally under a key built from cloudTypeName. Sync payloads are compressed
 * and then AES-encrypted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Firebase.Storage;
using Google.Apis.Drive.v3;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Talremex.GUI;
using CompressString;

namespace Talremex.Cloud
{
	/// <summary>
	/// Abstract class for different cloud protocols like GoogleDrive, GoogleCloud,...
	/// This class holds a CloudStorage where only cloud api basic functions are defined.
	/// This class uses the methods of CloudStorage class and uses it to implement a higher level plain description like SyncDeltaUD
	/// </summary>
	abstract public class CloudService
	{
		//public options
		public enum CloudType
		{
			RenvavikCloud,
			GoogleDrive,
			GoogleCloud
		}
		protected CloudType cloud_type;
		public long sizeInCloud;

		//protected variables
		protected CloudStorage storage;

		//private members
		private const string syncFolderName = "sync";

		//public properties
		public string accountName
		{
			get
			{
				if (storage == null) return "";
				return storage.accountName;
			}
		}
		public CloudType cloudType
		{
			get { return cloud_type; }
		}
		/// <summary>
		/// These short names are used in the "syncts_" storage key and as the input to the string
		/// factory.
		/// </summary>
		public string cloudTypeName
		{
			get
			{
				switch(cloudType)
				{
					case CloudType.RenvavikCloud:
						return "gltcloud";
					case CloudType.GoogleDrive:
						return "ggldrive";
					case CloudType.GoogleCloud:
						return "gglcloud";
				}
				return "";
			}
		}

		//public functions
		static public CloudService getNewServiceInstance(CloudType cloudtype)
		{
			// A type not listed here returns null, and cloud_type is set after the switch.
			CloudService newinstance;
			switch (cloudtype)
			{
				case CloudType.RenvavikCloud:
					newinstance = new CloudRenvavik(); break;
				case CloudType.GoogleDrive:
					newinstance = new CloudServiceGoogleDrive(); break;
				case CloudType.GoogleCloud:
					newinstance = new CloudServiceGoogleStorage(); break;
				default:
					return null;
			}
			newinstance.cloud_type=cloudtype;
			return newinstance;
		}

		static public CloudService getNewServiceInstance(string cloudtype)
		{
			// Any string other than the three names returns null.
			CloudService newinstance;
			switch (cloudtype)
			{
				case "gltcloud":
					newinstance = new CloudRenvavik(); newinstance.cloud_type = CloudType.RenvavikCloud; break;
				case "ggldrive":
					newinstance = new CloudServiceGoogleDrive(); newinstance.cloud_type = CloudType.GoogleDrive; break;
				case "gglcloud":
					newinstance = new CloudServiceGoogleStorage(); newinstance.cloud_type = CloudType.GoogleCloud; break;
				default:
					return null;
			}
			newinstance.cloud_type = newinstance.cloudType;
			return newinstance;
		}

		/// <summary>
		/// Both timestamps default to "0", which means nothing has been synced yet.
		/// </summary>
		public class SyncTimeStamps
		{
			public string localTs = "0";
			public string cloudTs = "0";
			public SyncTimeStamps()
			{ }
		}
		public SyncTimeStamps getCloudSyncLastTimeStamp(FFUser.signInInfo sii)
		{
			SyncTimeStamps result = new SyncTimeStamps();
			string sync_ts_json;
			Talremex.Database.UsersData.loadData("syncts_" + cloudTypeName, out sync_ts_json, sii.encemail, "");
			if (sync_ts_json != null && sync_ts_json.Length > 0)
			{
				result = CBJSONSerializer.instance.Deserialize<SyncTimeStamps>(sync_ts_json);
				// If the stored text does not deserialize into this type, it is taken as a single
				// plain timestamp and used for both fields.
				if (result == null)
				{
					result = new SyncTimeStamps();
					result.localTs = sync_ts_json;
					result.cloudTs = sync_ts_json;
				}
			}
			return result;
		}

		public bool setCloudSyncLastTimeStamp(FFUser.signInInfo sii, SyncTimeStamps sts)
		{
			string sync_ts_json = CBJSONSerializer.instance.Serialize(sts);
			return Talremex.Database.UsersData.saveData("syncts_" + cloudTypeName, sync_ts_json, sii.encemail);
		}

		public bool resetCloudSyncLastTimeStamp(FFUser.signInInfo sii)
		{
			string sync_ts_json = CBJSONSerializer.instance.Serialize(new SyncTimeStamps());
			return Talremex.Database.UsersData.saveData("syncts_" + cloudTypeName, sync_ts_json, sii.encemail);
		}

		/// <summary>
		/// Only the ggldrive and gglcloud keys are reset. The result is true only if both saves
		/// succeed.
		/// </summary>
		static public bool resetAllClouds_SyncLastTimeStamp(FFUser.signInInfo sii)
		{
			string sync_ts_json = CBJSONSerializer.instance.Serialize(new SyncTimeStamps());
			bool allOK=true;
			allOK &= Talremex.Database.UsersData.saveData("syncts_ggldrive", sync_ts_json, sii.encemail);
			allOK &= Talremex.Database.UsersData.saveData("syncts_gglcloud", sync_ts_json, sii.encemail);
			return allOK;
		}

		//protected functions
		protected string encrypt_syncdata(string data)
		{
			// Compresses before encrypting. decrypt_syncdata undoes the two steps in the reverse
			// order.
			string compressed_data = CompressString.StringCompressor.CompressString(data);
			string encrypted_data = Crypto.EncryptStringAES(compressed_data, "");
			return encrypted_data;
		}
		protected string decrypt_syncdata(string data)
		{
			string decrypted_data = Crypto.DecryptStringAES(data, "");
			string uncompressed_data = CompressString.StringCompressor.DecompressString(decrypted_data);
			return uncompressed_data;
		}

		//public virtual functions
		public virtual bool ClientSyncDeltaUD(FFUser.signInInfo sii, string syncData, Talremex.GUI.responseHandler SyncDeltaUDResponseHandler, bool resync = false)
		{
			// The first "**,**" field of syncData is the last server timestamp the client knows
			// of, and any further fields are local changes. The handler gets "locked", "error" or
			// "resync", or else the new server timestamp followed by each downloaded change, with
			// each change put after a separator.
			try
			{
				string index_path = syncFolderName + "/index.json";
				string lastindex_path = syncFolderName + "/lastindex.txt";
				string lock_path = syncFolderName + "/lock.json";
				string separator = "**,**";

				// An empty syncData leaves no elements, so reading index 0 throws and the outer
				// catch reports "error".
				string[] syncDataSplit = syncData.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries);
				string lastServerTS = syncDataSplit[0];


				string status = "";

				// The check comes after the split, so "stopSync" still has to be non-empty.
				if (syncData == "stopSync")
				{
					status = "syncStopped";
					SyncDeltaUDResponseHandler("ClientSyncDeltaUD", syncData, status, -1);
					return false;
				}

				StringBuilder completeSyncResult=new StringBuilder(10000);

				// A resync skips the lock entirely, neither checking it nor writing it.
				if (!resync)
				{
					if (storage.hasFile(lock_path, sii))
					{
						DateTime lockTime = storage.getFileLastChangeTime(lock_path, sii);
						// A lock that changed 5 minutes ago or more is treated as stale and is
						// overwritten below.
						if ((DateTime.UtcNow - lockTime).TotalMinutes < 5)
						{
							SyncDeltaUDResponseHandler("", "", "locked", 0);
							return false;
						}
					}
					if (!storage.uploadFileFromString("locked", lock_path, sii))
					{
						SyncDeltaUDResponseHandler("", "", "error", 0);
						return false;
					}
				}
				string curServerTS = "0";

				List<string> newChangeIndex=null;
				List<string> groupedChangeIndex = new List<string>(20);
				if (storage.hasFile(index_path, sii))
				{
					curServerTS = storage.getFileLastChangeTimestamp(index_path, sii);
					
					int indexFileNumber=-1;
					// indexFileNumber -1 stands for index.json. Numbered files are then read
					// downward from the number in lastindex.txt to 0, for as long as the oldest
					// entry in the current file is still newer than lastServerTS.
					do
					{
						string fileindex_path = (indexFileNumber == -1 ? index_path : index_path.Replace(".json", indexFileNumber.ToString() + ".json" ));
						string index_json = storage.downloadFileAsString(fileindex_path,sii);
						if (index_json != null && index_json.Length>0)
						{
							List<string> downloadedIndex = CBJSONSerializer.instance.Deserialize<List<string>>(index_json);
							// Names are compared with lastServerTS as strings. Older files'
							// entries are inserted at the front, so the final list runs from
							// oldest to newest.
							groupedChangeIndex.InsertRange(0,downloadedIndex.Where(name => name.CompareTo(lastServerTS) >= 0 || (name=="0" && lastServerTS=="0")).ToList());
							if(indexFileNumber==-1)
								newChangeIndex = downloadedIndex;
							if (downloadedIndex.Count > 0 && downloadedIndex[0].CompareTo(lastServerTS) > 0)
							{
								//continue with the grouped index file
								if(indexFileNumber==-1 && storage.hasFile(lastindex_path,sii))
								{
									//read the lastindex file
									string lastIndexStr = storage.downloadFileAsString(lastindex_path,sii);
									// If parsing fails, indexFileNumber becomes 0 and only
									// index0.json is read next. If lastindex.txt is missing, the
									// decrement below makes the number -2 and the loop ends.
									Int32.TryParse(lastIndexStr, out indexFileNumber);
								}
								else
								{
									indexFileNumber--;
								}
							}
							else
								break;
						}
						else
							break;
					}while(indexFileNumber>=0);

					// A single missing change file stops the whole sync with "error", so a partial
					// result is never returned.
					foreach (string sync_fname in groupedChangeIndex)
					{
						string sync_json = storage.downloadFileAsString(syncFolderName+"/"+sync_fname,sii);
						if (sync_json == null)
						{
							completeSyncResult.Clear();
							SyncDeltaUDResponseHandler("", "", "error", 0);
							return false;
						}
						string decrypted_sync_json = decrypt_syncdata(sync_json);
						if (decrypted_sync_json.Length > 0)
						{
							completeSyncResult.Append(separator);
							completeSyncResult.Append(decrypted_sync_json);
						}
					}
				}
				else
				{
					// When there is no index yet, the caller is told to resync instead of
					// uploading. With resync set, the upload goes ahead under the name "0".
					if (!resync)
					{
						SyncDeltaUDResponseHandler(syncFolderName, "", "resync", 0);
						return true;
					}
				}
				string lastChangeTimeStamp = "";
				// Only a syncData that has changes after the timestamp field is uploaded. The
				// whole string, timestamp included, is encrypted.
				if (syncDataSplit.Length > 1)
				{
					string encrypted_syncdata = encrypt_syncdata(syncData);
					// The change file is named after the current index timestamp, which is the
					// same name that gets added to the index below.
					if (!storage.uploadFileFromString(encrypted_syncdata, syncFolderName + "/" + curServerTS, sii))
					{
						SyncDeltaUDResponseHandler("", "", "error", 0);
						return false;
					}

					if (newChangeIndex == null)
						newChangeIndex = new List<string>();

					//update lastindex file if newChangeIndex.Length exceeded
					if (newChangeIndex.Count >= 10)
					{
						//add one in index file
						int lastIndex = -1;
						if (storage.hasFile(lastindex_path, sii))
						{
							string lastIndexStr = storage.downloadFileAsString(lastindex_path, sii);
							Int32.TryParse(lastIndexStr, out lastIndex);
						}
						// For example, with 10 entries in the index and no lastindex.txt,
						// lastIndex goes from -1 to 0. The entries are written to
						// sync/index0.json, lastindex.txt becomes "0", and index.json starts again
						// with just the new entry.
						lastIndex++;

						//assign to next path
						if (storage.uploadFileFromString(CBJSONSerializer.instance.Serialize(newChangeIndex),
							index_path.Replace(".json", lastIndex.ToString() + ".json"), sii))
						{
							if (storage.uploadFileFromString(lastIndex.ToString(), lastindex_path, sii))
							{
								// The list is cleared only when both uploads succeed. Otherwise
								// index.json keeps growing past 10.
								newChangeIndex.Clear();
							}
						}
					}

					//update index file
					newChangeIndex.Add(curServerTS);
					if (!storage.uploadFileFromString(CBJSONSerializer.instance.Serialize(newChangeIndex), index_path, sii))
					{
						SyncDeltaUDResponseHandler("", "", "error", 0);
						return false;
					}


					// The new change time of index.json becomes the timestamp returned to the
					// client, to be sent back as lastServerTS on the next call.
					lastChangeTimeStamp = storage.getFileLastChangeTimestamp(index_path, sii);
				}
				if(lastChangeTimeStamp.Length>0)
					curServerTS=lastChangeTimeStamp;


				//add timestamp at beginning
				completeSyncResult.Insert(0, curServerTS);
				
				// Failing to delete the lock does not fail the sync, since the lock turns stale
				// after 5 minutes anyway.
				try
				{
					storage.deleteFile(lock_path, sii);
				}
				catch(Exception ) 
				{
				}
				SyncDeltaUDResponseHandler("ClientSyncDeltaUD", syncData, completeSyncResult.ToString(), -1);

				return true;
			}
			catch (Exception ex)
			{
				SyncDeltaUDResponseHandler("", "", "error", 0);
				return false;
			}
		}

		public virtual void DestroyAllSyncData(FFUser.signInInfo sii,  Talremex.GUI.responseHandler DestroyAllSyncDataResponseHandler)
		{
			
			// Deletes the whole sync folder, including the index, the change files and the lock.
			// The handler is never called.
			storage.deleteFolder(syncFolderName, sii);
		}
	}
}
