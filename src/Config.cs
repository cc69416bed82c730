/*
 * Game-wide settings: identity strings, external and backend addresses, network and gameplay
 * limits, and UI colours. Most are compile-time constants; correctionTime, serverPort and
 * autoQuitTime are static fields that can be changed at runtime.
 */
using UnityEngine;
using System;

public class Config
{
	public const string gameName = "Of Guards And Thieves";
	public const string serverID = "SG_stealth";

	/// <summary>
	/// Addresses of external pages and backend endpoints, used as plain strings.
	/// </summary>
	public const string URL_greenlight = "http://steamcommunity.com/sharedfiles/filedetails/?id=146300701";
	public const string URL_facebook = "https://www.facebook.com/ExampleStudio";
	public const string URL_desura = "http://www.indiedb.com/games/of-guards-and-thieves";
	public const string URL_youtube = "http://www.youtube.com/user/ExampleStudio";
	public const string URL_steamGroup = "http://steamcommunity.com/groups/ofguardsandthieves";

	public const string URL_community = "http://www.studio.example/community";
	public const string URL_downloadStandalone = "http://www.studio.example/games/ogat";
	public const string URL_news = "http://game-backend.example/OGAT_news";
	public const string URL_publicProfile = "http://game-backend.example/OGAT_profile";

	public const string URL_sendMsgToDevs = "http://www.studio.example/games/ogat/msg";
	public const string URL_registerAccount = "http://www.studio.example/games/ogat/register";
	public const string URL_pwdReset = "http://www.studio.example/games/ogat/resetPassword";
	public const string URL_login = "http://www.studio.example/games/ogat/login";
	public const string URL_matchResults = "http://www.studio.example/games/ogat/mr";
	public const string URL_usernameCheck = "http://www.studio.example/games/ogat/uc";

	public const float mapSize = 100;

	public const int minDedicatedServerPlayers = 4;

	public const float maxExtrapolationTime = 0.2f; // 0.2 secondi di tolleranza

	public const int maxPlayerPing = 350;

	public const int maxServerNameLength = 37;

	public const int maxBattleNameLength = 18;

	public const int maxGlobalChatLines = 150;

	public const float joinTimeout = 10;

	/// <summary>
	/// Zero until something assigns it.
	/// </summary>
	public static TimeSpan correctionTime;

	public static int serverPort = 5780;
	/// <summary>
	/// Stored as a SafeFloat and read through val, like the other SafeFloat settings.
	/// </summary>
	public static SafeFloat autoQuitTime = new SafeFloat(600);
	
	/// <summary>
	/// Hex RGB colour strings.
	/// </summary>
	public const string color_orangeText = "#d57801";
	public const string color_red_team = "#cc3431";
	public const string color_blue_team = "#2663a4";

}
