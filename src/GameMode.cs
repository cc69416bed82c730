/*
 * Base for match rules: a match calls the virtual hooks as game events happen, and subclasses
 * override the ones they need, using the protected helpers to respawn players or post system chat
 * messages. onInit must run before respawnPlayer, because the respawn delay is read from the match
 * stored there.
 */
using System.Collections;
using UnityEngine;

public abstract class GameMode {
    private Match _match;

    public string modeName = "Unnamed game mode";
    public string modeNameShort = "XXX"; // e.g. FFA, TDM

    protected GameMode() { }

    public virtual void onInit(Match match) {
        _match = match;
    }

    public virtual void onDestroy() {}

    public virtual void onMatchStart() {}

    public virtual void onShotEnv(NetPlayer shooter) {}

    public virtual void onShotPlayer(NetPlayer shooter, NetPlayer victim) {}

    public virtual void onStabEnv(NetPlayer shooter) {}

    public virtual void onStabPlayer(NetPlayer shooter, NetPlayer victim) {}

    public virtual void onPlayerDeath(NetPlayer shooter, NetPlayer victim) {}

    public virtual void onObjectStolen(NetPlayer thief, string objID) {}

    public virtual void onPlayerDisconnected(NetPlayer leaver) {}

    public virtual void onMatchTimeout() {}

    protected void log(string text) {
    }

    protected void respawnPlayer(NetPlayer deadPlayer) {
        // The delay runs as a coroutine on the in-game state object, because this class is not a
        // MonoBehaviour and cannot start one itself.
        GameState.instance.state_inGame.StartCoroutine(_respawn(deadPlayer));
    }

    private IEnumerator _respawn(NetPlayer deadPlayer) {
        yield return new WaitForSeconds(_match.respawnTime.val);
        // The old spawn point is cleared to -1 before a free index is picked and sent to all
        // peers.
        deadPlayer.spawnPointIndex.val = -1;
        var spawnPointIndex = Server._instance._getFreeSpawnPointIndex();
        if (deadPlayer != null)
            Server._instance.networkView.RPC("C_spawn", RPCMode.All, deadPlayer.networkView.viewID, spawnPointIndex);
    }

    protected void sendSystemChatMsg(string message, bool toThieves, bool toGuards) {
        Server._instance.sendSystemChatMsg(message, toThieves, toGuards);
    }
}
