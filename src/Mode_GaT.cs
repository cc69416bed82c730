/*
 * Implements the guards-and-thieves rules: on init it turns friendly fire on, double damage off
 * and relabels the teams; thieves who die or leave drop every stolen object, which is reset on all
 * clients, and a timeout counts as a guard win. Shots and stabs are only logged, so they change no
 * state here.
 */
using System.Collections.Generic;
using UnityEngine;

public class Mode_GaT : GameMode {

    public Mode_GaT() {
        modeName = "Guards and Thieves";
        modeNameShort = "GaT";
    }

    public override void onInit(Match match) {
        base.onInit(match);
        log("INIT!");
        match.opt_friendlyFire = true;
        match.opt_doubleDamage = false;

        GameState.instance.blueTeamLabel = "Guards";
        GameState.instance.redTeamLabel = "Thieves";
    }

    public override void onMatchStart() {
        log("Match start!");
    }

    public override void onShotEnv(NetPlayer shooter) {
        log("Shot env!");
    }

    public override void onShotPlayer(NetPlayer shooter, NetPlayer victim) {
        log("shot player");
    }

    public override void onPlayerDeath(NetPlayer shooter, NetPlayer victim) {
        log("player death");
        // Only thieves carry stolen objects. Guards just respawn.
        if (victim.team == NetworkGame.TEAM_THIEVES) {
            // Iterating a copy keeps the loop valid even if a reset changes stolenObjects while it
            // runs.
            var stolenObjsCopy = new List<InteractiveObjectTarget>(victim.stolenObjects);
            foreach (var obj in stolenObjsCopy) {
                Debug.Log("Resetting state of stolen object: " + obj.name);
                Server._instance.networkView.RPC("C_resetThiefTarget", RPCMode.All, obj.name);
            }
            // The chat message is sent only if the thief carried something, and goes to both
            // teams.
            if (victim.stolenObjects.Count != 0) {
                sendSystemChatMsg( string.Format("<color={0}>{1}</color> loses all stolen objects", Config.color_red_team, victim.profile.username), true, true );
            }
            victim.stolenObjects.Clear();
        }
        // Every victim respawns after the match delay, thieves included, once their objects are
        // dropped.
        respawnPlayer(victim);
    }

    public override void onStabEnv(NetPlayer shooter) {
        log("stab environment");
    }

    public override void onStabPlayer(NetPlayer shooter, NetPlayer victim) {
        log("stab player");
        // no stab damage in this mode
    }

    public override void onObjectStolen(NetPlayer thief, string objID) {
        log("Object stolen by " + thief.profile.username);
    }

    public override void onPlayerDisconnected(NetPlayer leaver) {
        log("Player disconnected: " + leaver.profile.username);
        // Same drop logic as on death, but a leaver is not respawned.
        if (leaver.team == NetworkGame.TEAM_THIEVES) {
            var stolenObjsCopy = new List<InteractiveObjectTarget>(leaver.stolenObjects);
            foreach (var obj in stolenObjsCopy) {
                Debug.Log("Resetting state of stolen object: " + obj.name);
                Server._instance.networkView.RPC("C_resetThiefTarget", RPCMode.All, obj.name);
            }
            if (leaver.stolenObjects.Count != 0) {
                sendSystemChatMsg( string.Format("<color={0}>{1}</color> loses all stolen objects", Config.color_red_team, leaver.profile.username), true, true );
            }
            leaver.stolenObjects.Clear();
        }
    }

    public override void onMatchTimeout() {
        log("match timeout");
        // A timeout gives the round to the guards: their win count rises, stats are rebroadcast so
        // clients see the new score, then both teams are told.
        GameState.instance.nWin_guardsTeam++;
        Server._instance.broadcastPlayerStatsUpdate();
        sendSystemChatMsg("The guards defended the map with success!", true, true);
    }
}
