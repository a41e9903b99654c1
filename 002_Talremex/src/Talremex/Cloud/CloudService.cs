/*
 * Base for the cloud backends: two factories build a subclass from a CloudType or from its short
 * name, and per-user sync stamps are saved under a key built from that short name. Sync payloads
 * pass through storage as compressed, AES-encrypted text. ClientSyncDeltaUD runs one lock-guarded
 * sync round. It reads index.json and, when the client may lack older entries, the archived index
 * files; it then downloads the listed change entries in parallel through a local cache, optionally
 * stores the client's delta as a new entry appended to the index, and answers through the handler
 * with the new stamp and the changes. DestroyAllSyncData walks the same index chain to delete
 * everything.
 */
using Talremex.Database;
using Talremex.GUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Talremex.Cloud
{
    public abstract class CloudService
    {
        /// <summary>
        /// Starts as RenvavikCloud; both factory methods overwrite it with the requested type.
        /// </summary>
        protected CloudType cloud_type = CloudType.RenvavikCloud;

        public enum CloudType
        {
            RenvavikCloud,
            GoogleDrive,
            GoogleCloud,
            SyncFolder,
            GoogleDriveV2
        }

        /// <summary>
        /// Last-known stamps on the cloud and local side, saved as JSON per user and cloud type. A
        /// value of "0" on both means nothing has been synced yet.
        /// </summary>
        public class SyncTimeStamps
        {
            public string cloudTs = "0";
            public string localTs = "0";
        }

        public long sizeInCloud = 0;

        /// <summary>
        /// Every file operation of the sync protocol goes through this field. This class reads it
        /// but never assigns it, and accountName gives "" while it is null.
        /// </summary>
        protected CloudStorage storage;
        public const string syncFolderName = "sync";

        public string accountName { get { return storage==null?"": storage.accountName; } }

        public CloudType cloudType { get {  return cloud_type; } }
        /// <summary>
        /// Short name used in the per-user stamp keys and accepted by the string factory.
        /// GoogleDriveV2 has no case and yields "", which makes its key "syncts_".
        /// </summary>
        public string cloudTypeName
        {
            get
            {
                switch (cloudType)
                {
                    case CloudType.RenvavikCloud:
                        return "gltcloud";
                    case CloudType.GoogleDrive:
                        return "ggldrive";
                    case CloudType.GoogleCloud:
                        return "gglcloud";
                    case CloudType.SyncFolder:
                        return "syncfolder";


                }
                return "";
            }
        }

        /// <summary>
        /// Builds the subclass for a cloud type. GoogleDriveV2 falls to the default and yields
        /// null.
        /// </summary>
        public static CloudService getNewServiceInstance(CloudType cloudtype, string parameters = "")
        {
            CloudService service;
            switch (cloudtype)
            {

                case CloudType.GoogleCloud:
                    service = new CloudServiceGoogleStorage();
                    break;
                case CloudType.RenvavikCloud:
                    service = new CloudRenvavik();
                    break;
                case CloudType.GoogleDrive:
                    service = new CloudServiceGoogleDrive();
                    break;
                case CloudType.SyncFolder:
                    service = new SyncFolderService(parameters);
                    break;
                default:
                    return null;
            }
            // This overrides the field's RenvavikCloud default. An unknown value returns null
            // before reaching here.
            service.cloud_type = cloudtype;
            return service;
        }

        /// <summary>
        /// Uses the same mapping, keyed by the names cloudTypeName returns, so passing a service's
        /// cloudTypeName back here gives the same type. Any other string gives null.
        /// </summary>
        public static CloudService getNewServiceInstance(string cloudtype, string parameters = "")
        {
            CloudService service;
            switch (cloudtype)
            {
                case "gglcloud":
                    service = new CloudServiceGoogleStorage();
                    service.cloud_type = CloudType.GoogleCloud;
                    break;
                case "gltcloud":
                    service = new CloudRenvavik();
                    service.cloud_type = CloudType.RenvavikCloud;
                    break;
                case "ggldrive":
                    service = new CloudServiceGoogleDrive();
                    service.cloud_type = CloudType.GoogleDrive;
                    break;
                case "syncfolder":
                    service = new SyncFolderService(parameters);
                    service.cloud_type = CloudType.SyncFolder;
                    break;
                default:
                    return null;
            }
            service.cloud_type = service.cloudType;
            return service;
        }

        /// <summary>
        /// Reads the stamps saved for this cloud type under the user's encrypted email. When
        /// nothing is stored, both stamps are "0". Stored text that deserializes to null is taken
        /// as a single stamp and copied into both fields.
        /// </summary>
        public SyncTimeStamps getCloudSyncLastTimeStamp(FFUser.signInInfo sii)
        {
            SyncTimeStamps ts = new SyncTimeStamps();

            string cloudts = "";
            UsersData.loadData("syncts_" + cloudTypeName, out cloudts, sii.encemail);

            if (cloudts != null && cloudts.Length > 0)
            {
                ts = CBJSONSerializer.instance.Deserialize<SyncTimeStamps>(cloudts);
                if (ts == null)
                {
                    ts = new SyncTimeStamps();
                    ts.localTs = cloudts;
                    ts.cloudTs = cloudts;
                }
            }
            return ts;
        }

        public bool setCloudSyncLastTimeStamp(FFUser.signInInfo sii, SyncTimeStamps sts)
        {
            string cloudts = CBJSONSerializer.instance.Serialize(sts);

            return UsersData.saveData("syncts_" + cloudTypeName, cloudts, sii.encemail);
        }

        public bool resetCloudSyncLastTimeStamp(FFUser.signInInfo sii)
        {
            string cloudts = CBJSONSerializer.instance.Serialize(new SyncTimeStamps());

            return UsersData.saveData("syncts_" + cloudTypeName, cloudts, sii.encemail);
        }

        /// <summary>
        /// Writes zeroed stamps for the two Google keys only. &amp;= evaluates both saves even
        /// after a failure, and the result is true only if both succeed.
        /// </summary>
        public static bool resetAllClouds_SyncLastTimeStamp(FFUser.signInInfo sii)
        {
            string cloudts = CBJSONSerializer.instance.Serialize(new SyncTimeStamps());

            bool suc = UsersData.saveData("syncts_ggldrive", cloudts, sii.encemail);
            suc &= UsersData.saveData("syncts_gglcloud", cloudts, sii.encemail);

            return suc;
        }

        /// <summary>
        /// Compresses before encrypting, and decrypt_syncdata undoes the two steps in reverse
        /// order. Data written here can be read back only with the same secret.
        /// </summary>
        protected string encrypt_syncdata(string data, string secret = "")
        {
            string cdata = CompressString.StringCompressor.CompressString(data);
            return Crypto.EncryptStringAES(cdata, secret);
        }

        public string decrypt_syncdata(string data, string secret = "")
        {
            string aes_data = Crypto.DecryptStringAES(data, secret);
            return CompressString.StringCompressor.DecompressString(aes_data);
        }
        /// <summary>
        /// Handles one sync call. syncData is either "allowSync", "stopSync", or the client's last
        /// server timestamp optionally followed by delta parts, all joined by "**,**". The handler
        /// gets "error", "locked", "syncStopped", "resync" or the new timestamp followed by the incoming
        /// changes, joined by "**,**". The return value
        /// is true only when sync was allowed, a resync was requested, or the call completed.
        /// </summary>
        public virtual bool ClientSyncDeltaUD(FFUser.signInInfo sii, string syncData, responseHandler SyncDeltaUDResponseHandler, bool resync = false)
        {
            try
            {
                // Cloud layout: index.json lists the names of the newest change entries, archived
                // lists go to index{N}.json, and lastindex.txt holds the highest N. lock.json
                // marks a sync in progress and syncStopped marks sync as turned off. Each change
                // entry is a file under sync/ named by a stamp.
                string INDEXLOG = "sync/index.json";
                string INDEXFIRST = "sync/lastindex.txt";
                string LOCK = "sync/lock.json";
                string STOPFILE = "sync/syncStopped";
                string sep = "**,**";
                // An empty syncData leaves no parts, so syncdata[0] throws and the outer catch
                // reports "error".
                string[] syncdata = (syncData).Split(new string[] { sep }, System.StringSplitOptions.RemoveEmptyEntries);
                string lastServerTS = syncdata[0];

                string syncMode = "";

                // Checked before the command so allowSync knows whether there is a marker to
                // delete, and so every other call is refused while the marker exists.
                bool syncdisabled = storage.hasFile(STOPFILE, sii);
                // allowSync deletes the stop marker if one exists, ignoring a failed delete, and
                // returns true without calling the handler.
                if (syncData == "allowSync")
                {
                    if (syncdisabled)
                        try { storage.deleteFile(STOPFILE, sii); }
                        catch { }
                    return true;
                }

                // stopSync, like any call made while the marker exists, ends here with
                // syncStopped, resp_num -1 and false.
                if (syncData == "stopSync" || syncdisabled)
                {
                    syncMode = "syncStopped";
                    if (!syncdisabled)
                    { //upload only 1 time but checks many times
                        if (!storage.uploadFileFromString("syncStopped", STOPFILE, sii))
                        {
                            SyncDeltaUDResponseHandler("", "", "error", 0);
                            return false;
                        }
                    }
                    SyncDeltaUDResponseHandler("ClientSyncDeltaUD", syncData, "syncStopped", -1);
                    return false;

                }

                StringBuilder clientLastTime = new StringBuilder(10000);

                // A resync skips both the lock check and taking the lock.
                if (!resync)
                {

                    //check if cloud is locked
                    if (storage.hasFile(LOCK, sii))
                    {
                        // A lock rewritten 90 seconds ago gives 1.5 minutes, and the call is
                        // refused. At 3 minutes the lock is passed over and overwritten below.
                        DateTime lastLockUpdate = storage.getFileLastChangeTimeUTC(LOCK, sii);
                        double mins = (DateTime.UtcNow - lastLockUpdate).TotalMinutes;

                        if (mins < 2)//older than 2 mins we just ignore locks.
                        {
                            SyncDeltaUDResponseHandler("", "", "locked", 0);
                            return false;
                        }
                    }

                    //save lock
                    if (!storage.uploadFileFromString("locked", LOCK, sii))
                    {
                        SyncDeltaUDResponseHandler("", "", "error", 0);
                        return false;
                    }
                }

                //read log
                string cstamp = "0";
                List<string> cilog = null;//last log


                List<string> toRead = new List<string>(100);

                // Without index.json no change has been logged yet. A normal call answers resync
                // below, while a resync call goes straight to committing with stamp "0".
                if (storage.hasFile(INDEXLOG, sii))
                {

                    // This is the stamp of the index as last written. It becomes the name of the
                    // entry committed below, and it is returned when nothing is committed.
                    cstamp = storage.getFileLastChangeTimestamp(INDEXLOG, sii);

                    int lastfileIndex = -1;
                    //load all files that will edit something...

                    do
                    {
                        // The walk goes from index.json back through the archives: -1 stands for
                        // index.json and N for index{N}.json.
                        string indexfile = lastfileIndex == -1 ? INDEXLOG : INDEXLOG.Replace(".json", lastfileIndex.ToString() + ".json");

                        string cilogdata = storage.downloadFileAsString(indexfile, sii);

                        if (!(cilogdata == null || cilogdata.Length == 0))
                        {
                            // Entries at or after the client's stamp are kept, so the entry equal
                            // to it is sent again, and a "0" entry is sent only to a client at
                            // "0". Each list goes to the front of toRead, so names from older
                            // archives end up before newer ones and toRead stays in log order.
                            List<string> cilog2 = CBJSONSerializer.instance.Deserialize<List<string>>(cilogdata);

                            //strip files with an earlier timestamp than what app already has
                            //add these file to download list
                            toRead.InsertRange(0, cilog2.Where((name) => { return name.CompareTo(lastServerTS) >= 0 || (name == "0" && lastServerTS == "0"); }).ToList());


                            if (lastfileIndex == -1)
                            { //current logfile
                                cilog = cilog2;
                            }

                            // If this list starts after the client's stamp, older entries the
                            // client lacks may sit in an earlier list. From index.json the walk
                            // jumps to the archive named in lastindex.txt; from an archive it
                            // steps to N-1. For example, with the client at "150", index.json
                            // starting at "200" and lastindex.txt holding "3", index3.json is read
                            // next; if that list starts at "100", the walk stops there. Without
                            // lastindex.txt, -1 becomes -2 and the loop ends.
                            if (cilog2.Count > 0 && cilog2[0].CompareTo(lastServerTS) > 0)
                            {
                                if (lastfileIndex == -1 && storage.hasFile(INDEXFIRST, sii))
                                { //need to read old log
                                    string firstpath = storage.downloadFileAsString(INDEXFIRST, sii);

                                    // Text that does not parse leaves 0, so index0.json is read
                                    // next.
                                    int.TryParse(firstpath, out lastfileIndex);
                                }
                                else
                                {
                                    lastfileIndex--;
                                }
                            }
                            else
                                break;
                        }
                        else
                            lastfileIndex--; // a missing or empty archived log is passed over
                    } while (lastfileIndex >= 0);

                    //read all new files downloading simultaneousy as parallel

                    var exceptions = new ConcurrentQueue<Exception>();
                    var downloaded = new ConcurrentDictionary<string, string>();


                    // Fetches all selected entries in parallel. Results are stored by name in a
                    // concurrent dictionary and failures go to a concurrent queue, because the
                    // body runs on several threads at once.
                    Parallel.ForEach(toRead, (fname, state) =>
                    {

                        bool dlSuccess = false;

                        try
                        {

                            // The cached copy lives in the user's synctmp folder. A name that
                            // resolves outside that folder throws, which fails the whole call.
                            string localpath = getSyncTmpPath(UsersData.getUserLocalDir(sii.encemail, true), fname);

                            // A cached copy counts only if it decrypts and its second part parses
                            // as JSON; otherwise the catch marks it failed and the entry is
                            // downloaded again. A copy holding only whitespace counts as done but
                            // adds nothing to the response.
                            if (System.IO.File.Exists(localpath))//try to load file...
                            {
                                // Open the file to read from.
                                try
                                {
                                    CBJSONSerializer cbjs2 = new CBJSONSerializer();


                                    using (System.IO.StreamReader sr = System.IO.File.OpenText(localpath))
                                    {
                                        string ss = sr.ReadToEnd();
                                        if (!string.IsNullOrWhiteSpace(ss))
                                        {
                                            string[] newsyncdata = decrypt_syncdata(ss).Split(new string[] { sep }, System.StringSplitOptions.RemoveEmptyEntries);

                                            object filedata = cbjs2.Deserialize<object>(newsyncdata[1]);
                                            // The encrypted text is stored, the same form a
                                            // download yields, because both are decrypted when the
                                            // response is assembled.
                                            downloaded[fname] = ss;
                                        }
                                        dlSuccess = true;
                                    }



                                }
                                catch
                                {
                                    dlSuccess = false;
                                }



                            }

                            if (!dlSuccess)
                            {
                                // Downloads the entry, passing the cache path. A null result
                                // records a FileNotFoundException, so one missing entry fails the
                                // whole call.
                                byte[] data = storage.downloadFile("sync/" + fname, sii, localpath);


                                dlSuccess = (data != null);
                                if (dlSuccess)
                                    downloaded[fname] = Encoding.UTF8.GetString(data);
                                else
                                    exceptions.Enqueue(new System.IO.FileNotFoundException("sync/" + fname));
                            }

                        }
                        catch (Exception e)
                        {
                            dlSuccess = false;
                            exceptions.Enqueue(e);
                        }

                        return;
                    });


                    // A single failed entry discards everything gathered and reports "error"
                    // rather than a partial set of changes.
                    if (exceptions.Count > 0)
                    {
                        clientLastTime.Clear();

                        SyncDeltaUDResponseHandler("", "", "error", 0);
                        return false;
                    }

                    // The changes go back in log order after the stamp, each as
                    // "**,**" + its decrypted "stamp**,**{...}", the layout the response handler applies.
                    foreach (string fname in toRead)
                    {
                        string filedata;
                        // Iterating toRead rather than the dictionary keeps log order whatever
                        // order the downloads finished in. An entry that decrypts to empty text is
                        // left out.
                        if (downloaded.TryGetValue(fname, out filedata))
                        {
                            string changes = decrypt_syncdata(filedata);
                            if (changes.Length > 0)
                            {
                                clientLastTime.Append(sep);
                                clientLastTime.Append(changes);
                            }
                        }
                    }
                }
                else if (!resync)
                {
                    // No index exists and this is not a resync. The handler gets "resync" with
                    // syncFolderName in the command slot, and true is returned without reading or
                    // committing any entry.
                    SyncDeltaUDResponseHandler(syncFolderName, "", "resync", 0);
                    return true;
                }

                //now add the new item to list of logs
                string cnstamp = "";
                // A commit happens only when syncData carries at least one delta part after the
                // stamp; a bare stamp just reads.
                bool commitData = syncdata.Length > 1;



                // The whole syncData, stamp included, is stored as sync/<cstamp>, named by the
                // index stamp read before this commit, or "0" when there was no index. The client
                // then gets the index stamp taken after the rewrite. When stamps compare in time
                // order, its next call filters this entry out, while other clients still holding
                // the older stamp receive it.
                if (commitData)//delta different than 0
                {
                    //upload current data
                    string data = encrypt_syncdata(syncData);

                    //set file so client can now sync normally
                    if (!storage.uploadFileFromString(data, "sync/" + cstamp, sii))
                    {

                        SyncDeltaUDResponseHandler("", "", "error", 0);
                        return false;
                    }




                    // This is null when index.json was absent or empty; an empty list then starts
                    // a new index.
                    if (cilog == null)
                    {
                        cilog = new List<string>();
                    }

                    //create new logfile if too many entries on current log
                    int lastfileIndex = -1;

                    // Rolls over at 50 entries: the full list is archived as index{N+1}.json, with
                    // N read from lastindex.txt (when that file is absent, the archive is
                    // index0.json). The list restarts only when both the archive and the new
                    // lastindex.txt upload succeed. For example, lastindex.txt "2" with 50 entries
                    // writes index3.json and sets lastindex.txt to "3". If either upload fails,
                    // the list keeps growing past 50.
                    if (cilog.Count >= 50)
                    {
                        if (storage.hasFile(INDEXFIRST, sii))
                        {
                            string firstpath = storage.downloadFileAsString(INDEXFIRST, sii);

                            int.TryParse(firstpath, out lastfileIndex);

                        }

                        lastfileIndex++;

                        if (storage.uploadFileFromString(CBJSONSerializer.instance.Serialize(cilog), INDEXLOG.Replace(".json", lastfileIndex.ToString() + ".json"), sii))
                        {
                            if (storage.uploadFileFromString(lastfileIndex.ToString(), INDEXFIRST, sii))
                            {
                                cilog.Clear();
                            }

                        }
                    }

                    //update/create latest logfile
                    cilog.Add(cstamp);

                    if (!storage.uploadFileFromString(CBJSONSerializer.instance.Serialize(cilog), INDEXLOG, sii))
                    {
                        //failed to upload log

                        SyncDeltaUDResponseHandler("", "", "error", 0);
                        return false;
                    }

                    // This stamp of the rewritten index is returned to the client as its new
                    // position.
                    cnstamp = storage.getFileLastChangeTimestamp(INDEXLOG, sii);


                }

                // Without a commit cnstamp stays empty, so the client gets the stamp read earlier,
                // or "0" when no index existed.
                if (cnstamp.Length > 0)
                {
                    cstamp = cnstamp;
                }



                // The stamp goes first, so the response is the stamp followed by each change
                // prefixed with the separator.
                clientLastTime.Insert(0, cstamp);

                //remove lock file
                try
                {
                    // The lock is removed even on resync, which took no lock.
                    storage.deleteFile(LOCK, sii);
                }
                catch (System.Exception) { }//do nothing if lock is not removed

                //return new timestamp and the incoming changes to client


                SyncDeltaUDResponseHandler("ClientSyncDeltaUD", syncData, clientLastTime.ToString(), -1);


                return true;

            }
            catch (Exception)
            {
                // Any exception raised along the way, such as from a storage call or a malformed
                // entry, reports "error" with resp_num 0.
                SyncDeltaUDResponseHandler("", "", "error", 0);
                return false;
            }
        }
        /// <summary>
        /// Deletes every change entry listed in index.json and in each archive, then the archived
        /// index files, lastindex.txt and index.json. Nothing happens when index.json is absent.
        /// Unlike the sync walk, this one does not stop on stamps: after index.json it jumps to the
        /// archive number in lastindex.txt and steps down to 0. A list with no entries ends the
        /// walk, so when index.json holds an empty list no archive is visited and none is deleted
        /// below.
        /// </summary>
        public virtual void DestroyAllSyncData(FFUser.signInInfo sii, responseHandler DestroyAllSyncDataResponseHandler)
        {



            string INDEXLOG = "sync/index.json";
            string INDEXFIRST = "sync/lastindex.txt";//file containing which is the current index.json....


            if (storage.hasFile(INDEXLOG, sii))
            {
                int lastfileIndex = -1;
                int inilastfileIndex = -1;

                //load all files that we are about to delete and remove them from disk
                do
                {
                    string indexfile = lastfileIndex == -1 ? INDEXLOG : INDEXLOG.Replace(".json", lastfileIndex.ToString() + ".json");

                    string cilogdata = storage.downloadFileAsString(indexfile, sii);

                    if (!(cilogdata == null || cilogdata.Length == 0))
                    {
                        List<string> cilog2 = CBJSONSerializer.instance.Deserialize<List<string>>(cilogdata);
                        //delete all logged files
                        foreach (var s in cilog2)
                        {
                            storage.deleteFile("sync/" + s, sii);
                        }
                        if (cilog2.Count <= 0)
                        {
                            break;
                        }

                        if (lastfileIndex == -1 && storage.hasFile(INDEXFIRST, sii))
                        { //need to examine next old log log
                            string firstpath = storage.downloadFileAsString(INDEXFIRST, sii);

                            int.TryParse(firstpath, out lastfileIndex);
                            // The highest archive number is kept so that every file from
                            // index0.json to index{N}.json is deleted below, including any the
                            // walk passed over as missing.
                            inilastfileIndex = lastfileIndex;
                        }
                        else
                        {
                            lastfileIndex--;
                        }

                    }
                    else
                        lastfileIndex--; // a missing or empty archived log is passed over
                } while (lastfileIndex >= 0);




                // Deletes index0.json through the highest archive recorded. When no archive was
                // reached, inilastfileIndex is -1 and nothing is deleted here.
                lastfileIndex = 0;

                //delete all index files from disk
                while (lastfileIndex <= inilastfileIndex)
                {
                    string indexfile = INDEXLOG.Replace(".json", lastfileIndex.ToString() + ".json");

                    storage.deleteFile(indexfile, sii);

                    lastfileIndex++;


                }

                //delete lastindex.txt and index.json files from disk
                storage.deleteFile(INDEXFIRST, sii);
                // lastindex.txt and index.json are deleted last, after the files they point to.
                storage.deleteFile(INDEXLOG, sii);
                
            }


        }


        public void TestStorage()
        {
        }

        /// <summary>
        /// Maps an entry name to its cache path under synctmp, and throws InvalidDataException when
        /// the resolved path leaves that folder, for example for ../x or a rooted name. The
        /// trailing separator on the base keeps a sibling such as synctmp2 from passing the prefix
        /// test, and the comparison ignores case. The combined path is returned unnormalized.
        /// </summary>
        private static string getSyncTmpPath(string userDir, string fname)
        {
            string localpath = System.IO.Path.Combine(userDir, "synctmp", fname);
            string baseDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(userDir, "synctmp"))
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string fullPath = System.IO.Path.GetFullPath(localpath);
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("Invalid sync file name: " + fname);
            return localpath;
        }
    }




}
