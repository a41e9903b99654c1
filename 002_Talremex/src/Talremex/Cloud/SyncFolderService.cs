/*
 * Runs the client side of a delta sync over a shared folder. A call sends a stamp, optionally
 * followed by local changes, and gets back through the response handler the newest stamp plus each
 * change file with a change timestamp at or after the sent stamp. Stop and allow commands are
 * handled first. The method then scans the user's sync folder, downloading and decrypting each
 * matching file through a local temp copy, and then uploads the caller's own changes under the
 * newest stamp. All file access goes through the SyncFolderStorage created in the constructor,
 * which the sync method casts back to reach full local paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Talremex.Cloud
{
    class SyncFolderService : CloudService
    {
        public SyncFolderService(string rootPath)
        {
            SyncFolderStorage ss = new SyncFolderStorage();
            ss.SetRootPath(rootPath);
            // ClientSyncDeltaUD casts storage back to SyncFolderStorage, so storage must stay that
            // type.
            storage = ss;
        }

        override public bool ClientSyncDeltaUD(FFUser.signInInfo sii, string syncData, GUI.responseHandler SyncDeltaUDResponseHandler, bool resync = false)
        {
            List<string> newFilesList;
            try
            {
                SyncFolderStorage ss = (SyncFolderStorage)storage;
                const string indexFileName = "sync/index.json";
                const string lastIndexFileName = "sync/lastindex.txt";
                const string lockFileName = "sync/lock.json";
                const string syncStoppedFileName = "sync/syncStopped";

                const string completeSyncDataSeparator = "**,**";
                // syncData holds the last known stamp, then optionally "**,**" and the local
                // changes; ar2[0] is the stamp, and any further part means there is data to
                // upload. An empty syncData leaves ar2 empty, so ar2[0] throws and the outer catch
                // reports "error".
                string[] ar2 = syncData.Split(new string[] { completeSyncDataSeparator }, StringSplitOptions.RemoveEmptyEntries);
                string lastIndex = ar2[0];
                string lastIndexArg = "";

                bool syncisStopped = storage.hasFile(syncStoppedFileName, sii);
                // "allowSync" only clears the stop marker and returns true without calling the
                // handler; a failed delete is ignored.
                if (syncData == "allowSync")
                {
                    if (syncisStopped)
                    {
                        try
                        {
                            storage.deleteFile(syncStoppedFileName, sii);
                        }
                        catch {}
                    }
                    return true;
                }
                else if ((syncData == "stopSync") || syncisStopped)
                {
                    lastIndexArg = "syncStopped";
                    // While the marker exists, every call ends here, plain syncs included,
                    // reporting "syncStopped" and returning false; the marker is written only on
                    // the first stop.
                    if (!syncisStopped)
                    {
                        if (!storage.uploadFileFromString("syncStopped", syncStoppedFileName, sii))
                        {
                            SyncDeltaUDResponseHandler("", "", "error", 0);
                            return false;
                        }
                    }
                    SyncDeltaUDResponseHandler("ClientSyncDeltaUD", syncData, "syncStopped", -1);
                    return false;
                }
                StringBuilder sb = new StringBuilder(10000);
                string newLastIndex = "0";
                List<string> idxList = null;
                newFilesList = new List<string>(100);
                CBJSONSerializer cbs = new CBJSONSerializer();

                //read the from SYNC folder
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(ss.GetFullPath(syncFolderName, sii));
                // If the folder is missing and resync is false, the caller is told to resync. With
                // resync true the scan is skipped and newLastIndex stays "0".
                if (di.Exists)
                {
                    System.IO.FileInfo[] afi = di.GetFiles();
                    if (afi.Count() > 0)
                    {
                        // newLastIndex starts at the sent stamp and rises to the greatest change
                        // timestamp kept; files stamped "B" and "C" against a sent "A" leave it at
                        // "C".
                        newLastIndex = lastIndex;
                        int fileindx = -1;
                        int downloadind = -1;
                        foreach (System.IO.FileInfo fi in afi)
                        {
                            // Files whose names don't start with a digit, or whose change
                            // timestamp sorts before lastIndex, are skipped. The test is "< 0", so
                            // a file stamped exactly lastIndex is returned again.
                            string lctime = storage.getFileLastChangeTimestamp("sync/" + fi.Name, sii);

                            //Discard the file if it is not number as   0yyyyMMddHHmmss.sss.uniqdevid
                            if ((char.IsDigit(fi.Name[0]) == false) || (lctime.CompareTo(lastIndex) < 0))//discard the file if is requested data before lastIndex
                                continue;

                            if (lctime.CompareTo(newLastIndex) > 0)
                            {
                                newLastIndex = lctime;
                            }
                            newFilesList.Add(fi.Name);

                            string filename = fi.Name;
                            downloadind++;

                            bool downloaded = false;
                            string incoming = "";
                            try
                            {
                                // A local temp copy is reused only if it decrypts and its second
                                // part deserializes. Otherwise the file is downloaded again over
                                // it, and a null download counts as failure.
                                string temppath = System.IO.Path.Combine(Database.UsersData.getUserLocalDir(sii.encemail, true), "synctmp", filename);
                                if (System.IO.File.Exists(temppath))
                                {
                                    try
                                    {
                                        string[] SDupArr = decrypt_syncdata(System.IO.File.ReadAllText(temppath), sii.encemail).Split(new string[] { completeSyncDataSeparator }, StringSplitOptions.RemoveEmptyEntries);
                                        object syncdata_decomppart = cbs.Deserialize<object>(SDupArr[1]);
                                        downloaded = true;
                                    }
                                    catch
                                    {
                                        downloaded = false;
                                    }
                                }
                                if (downloaded == false)
                                    downloaded = storage.downloadFile("sync/" + filename, sii, temppath) != null;
                                if (downloaded)
                                    incoming = decrypt_syncdata(System.IO.File.ReadAllText(temppath), sii.encemail);
                            }
                            catch (Exception)
                            {
                                downloaded = false;
                            }

                            if (downloaded)
                            {
                                // Each change goes back after the stamp as "**,**" + its
                                // decrypted "stamp**,**{...}", the layout the response handler applies.
                                sb.Append(completeSyncDataSeparator);
                                sb.Append(incoming);
                            }
                            else
                            {
                                // One failed file aborts the whole delta: the partial result is
                                // dropped and only "error" is reported.
                                sb.Clear();
                                SyncDeltaUDResponseHandler("", "", "error", 0);
                                return false;
                            }

                        }
                    }
                }
                else if(resync == false)
                {
                    SyncDeltaUDResponseHandler(syncFolderName, "", "resync", 0);
                    return true;
                }
                string uploaddata = "";
                if (ar2.Length > 1)
                {
                    // Local changes are uploaded encrypted whole, stamp included, as a file named
                    // by newLastIndex. newLastIndex is then replaced by that file's own change
                    // timestamp, so the caller's next stamp covers this upload.
                    string encryptedSyncData = encrypt_syncdata(syncData, sii.encemail);
                    if (!storage.uploadFileFromString(encryptedSyncData, "sync/" + newLastIndex, sii))
                    {
                        SyncDeltaUDResponseHandler("", "", "error", 0);
                        return false;
                    }
                    newLastIndex = storage.getFileLastChangeTimestamp("sync/" + newLastIndex, sii);
                }

                // The reported result is newLastIndex followed by the incoming changes.
                sb.Insert(0, newLastIndex);

                try
                {
                    // The lock file is removed before the result is reported; failures to delete
                    // it are ignored.
                    storage.deleteFile(lockFileName, sii);
                }
                catch (Exception) { }
                // On success the handler gets newLastIndex followed by "**,**" plus the decrypted
                // content of each file, in the order GetFiles returned them.
                SyncDeltaUDResponseHandler("ClientSyncDeltaUD", syncData, sb.ToString(), -1);
                return true;
            }
            catch (Exception)
            {
                SyncDeltaUDResponseHandler("", "", "error", 0);
                return false;
            }
        }

        override public void DestroyAllSyncData(FFUser.signInInfo sii, GUI.responseHandler DestroyAllSyncDataResponseHandler)
        {
            // Deletes the user's whole sync folder; a later ClientSyncDeltaUD without resync then
            // finds no folder and answers "resync".
            storage.deleteFolder(syncFolderName, sii);
        }
    }
}
