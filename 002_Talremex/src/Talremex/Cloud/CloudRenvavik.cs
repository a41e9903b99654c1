/*
 * Sends sync requests to the program's own server. Each method builds a fresh ServerConection and
 * passes a command name, a payload and the caller's response handler. The sign-in info is
 * serialized to JSON: as an extra argument for a delta sync, and as the payload when destroying
 * all sync data.
 */
using Talremex.GUI;
using Talremex.Tools;

namespace Talremex.Cloud
{
    public class CloudRenvavik : CloudService
    {
        public override bool ClientSyncDeltaUD(FFUser.signInInfo sii, string syncData, responseHandler SyncDeltaUDResponseHandler, bool resync = false)
        {
            ServerConection sc = new ServerConection(null);
            return sc.sendCommand("ClientSyncDeltaUD", syncData, SyncDeltaUDResponseHandler,
                                    0, CBJSONSerializer.instance.Serialize(sii));
        }

        public override void DestroyAllSyncData(FFUser.signInInfo sii, responseHandler DestroyAllSyncDataResponseHandler)
        {
            ServerConection sc = new ServerConection(null);
            sc.sendCommand("destroyallsync", CBJSONSerializer.instance.Serialize(sii), DestroyAllSyncDataResponseHandler, -1, "");
        }
    }
}
