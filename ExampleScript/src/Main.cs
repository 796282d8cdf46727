/*
 * Runs the game-side script that takes effect requests from the app through ControlClient and
 * applies them to the player, the world and the entities it spawns. OnTick drives everything: it
 * draws banners, tracks mission and arrest state, finishes pending player-model swaps, reads the
 * game state once and pushes it to GameStateCache and the app, then every fifth tick either
 * connects or runs RequestCycle, and finally counts down timed effects. RequestCycle looks each
 * code up in the Delegate table built by the constructor and sends the CrowdResponse, deferring or
 * retrying while the game is not ready. Timed effects share the static timers list: StartTimed
 * adds an entry, ProcessTimed counts it down, and EndTimed undoes it.
 */
using System.Collections.Generic;
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Drawing;
using RDR2;
using RDR2.UI;
using RDR2.Math;
using RDR2.Native;
using Screen = RDR2.UI.Screen;

namespace ExampleScript
{
    /// <summary>
    /// Derives from RDR2.Script; the constructor subscribes OnTick, OnKeyDown and OnShutdown.
    /// Nearly all state is static, because the effect handlers in the Delegate table are static
    /// methods that receive only the client and the request, yet they must read and change the same
    /// model, timer and spawn state that the tick uses.
    /// </summary>
    public class Main : RDR2.Script
	{
		// Effect codes that are held back while a mission is active.
		private static readonly string[] MissionGatedEffects = new string[] {
			"tele_valentine", "tele_wallace", "tele_strawberry", "tele_denis",
			"tele_emerald", "tele_rhoads", "tele_vanhorn", "tele_annesburg",
			"tele_polter", "tele_blackwater", "tele_armadillo",
			"model_animal", "model_stranger", "model_gang"
		};

		/// <summary>
		/// Built from MissionGatedEffects so RequestCycle can test a code with one hash lookup. The
		/// array is kept as well, because UpdateMissionEffectAvailability walks it to send one
		/// status per gated code.
		/// </summary>
		private static readonly System.Collections.Generic.HashSet<string> MissionGatedEffectSet =
			new System.Collections.Generic.HashSet<string>(MissionGatedEffects);

		/// <summary>Tracks last mission-availability state per gated code (true = available).</summary>
		private static System.Collections.Generic.Dictionary<string, bool> lastMissionEffectAvailable =
			new System.Collections.Generic.Dictionary<string, bool>();

		// Ped model hashes used by the spawn effects.
		private static readonly uint[] TownfolkPeds = new uint[] {
			2555706118u, 785262586u, 1778509231u, 1759076651u, 1588546775u, 2039554428u, 4231829810u, 2560739336u,
			653445543u, 2913723788u, 4133939335u, 539576219u, 1896409433u, 2910360898u, 208558043u, 9390805u,
			3481170878u, 3241662257u, 190080028u, 3507284051u, 223197487u, 3175665620u, 3826032312u, 2192530427u,
			2133848994u, 1854820959u, 1453686794u, 2207207630u, 2505110609u, 977834008u, 1748233198u, 1127589605u,
			480011144u, 918972034u, 1423490702u, 3305747055u, 3697604759u, 1480992494u, 748448194u
		};

		/// <summary>
		/// Appears in the load log, the connect and reconnect subtitles and the title line of the
		/// debug overlay.
		/// </summary>
		private const string ModVersion = "2.0.6";
		/// <summary>
		/// UpdateGameState resends an unchanged "ready" state once this many game-time milliseconds
		/// have passed since the last ready send; non-ready states are sent only when they change.
		/// </summary>
		private const int ReadyStateResendIntervalMs = 500;

		// Story player model hashes (player_zero / player_three).
		private const int PlayerZeroModelHash = 225514697;
		/// <summary>
		/// A model counts as a story model only when its hash equals one of these two values. The
		/// tick swap sets modelchange for any other hash, and ChangeModel saves playermodel and the
		/// player's attributes only while one of these two is worn.
		/// </summary>
		private const int PlayerThreeModelHash = 11966224;

		/// <summary>
		/// Weapon hashes passed to HasWeapon and Give by the Give* effects. Each of those effects
		/// retries instead of giving a second copy when the player already owns that weapon.
		/// </summary>
		private const uint HatchetWeaponHash = 165751297u;
		private const uint PistolWeaponHash = 2239809086u;
		private const uint RevolverWeaponHash = 2075992054u;
		private const uint RepeaterWeaponHash = 2823250668u;
		private const uint ShotgunWeaponHash = 1845102363u;
		private const uint SniperWeaponHash = 1402226560u;
		private const uint RifleWeaponHash = 1999408598u;
		private const uint DynamiteWeaponHash = 2790107742u;
		/// <summary>
		/// Signed, because it is compared with (int) casts of weapon hashes. TakeWeapon, the ammo
		/// effects and SaveWeapons treat a current weapon with this hash as having no weapon.
		/// </summary>
		private const int UnarmedWeaponHash = -1569615261;

		/// <summary>
		/// Vehicle model hashes used by SpawnBalloon and SpawnTrain; they are cast to VehicleHash
		/// at the call.
		/// </summary>
		private const uint HotAirBalloonModelHash = 1588640480u;
		private const uint TrainModelHash = 164947977u;

		/// <summary>
		/// Tick counter. OnTick uses its remainders to schedule work: networking every 5 ticks,
		/// spawn pruning every 60, the alive log every 600 and the heartbeat every 1800. Example:
		/// if a tick runs once per frame at 60 FPS, these come every 1/12 s, 1 s, 10 s and 30 s.
		/// </summary>
		static int frame = 0;
		/// <summary>
		/// Consecutive ticks spent under arrest; any tick without arrest sets it back to 0.
		/// </summary>
		static int arrestframe = 0;
		/// <summary>
		/// Health saved by OHKO right after its timer starts and written back by EndTimed when the
		/// "ohko" entry ends.
		/// </summary>
		static int oldhealth = 0;
		static int oldarmor = 0;
		/// <summary>
		/// Active timed effects. Entries are only added by StartTimed, which refuses a code that is
		/// already present, so each code appears at most once. ProcessTimed, StopTimedEffects and
		/// StopAllTimedEffects remove entries.
		/// </summary>
		static List<TimerEntry> timers = new List<TimerEntry>();
		/// <summary>
		/// Created in the constructor and set to null only by OnShutdown. OnTick reads its connect
		/// and disconnect flags without a null check, so the tick relies on OnShutdown being the
		/// last handler to run.
		/// </summary>
		private CrowdControl.ControlClient client = null;
		/// <summary>
		/// One shared generator for random town peds, cars, horses, outfits, hats and player
		/// models.
		/// </summary>
		static Random rnd = new Random();
		/// <summary>
		/// True while the player wears an animal model. The tick swap sets it when it applies an
		/// animal target, and clears it, restoring the saved weapons, when a non-animal target is
		/// applied.
		/// </summary>
		static bool isanimal = false;
		/// <summary>
		/// Whether the pending targetmodel is an animal. The tick swap compares it with isanimal to
		/// decide whether to save weapons before the swap or restore them after it.
		/// </summary>
		static bool targetanimal = false;
		/// <summary>
		/// Model waiting to be applied. The tick swap applies it only when it has loaded and the
		/// player is neither in a vehicle nor mounted, then sets it back to null; ChangeModel
		/// retries while it is not null.
		/// </summary>
		static Model targetmodel = null;
		/// <summary>
		/// Story model to return to. It starts as the PlayerZeroModelHash model and ChangeModel
		/// overwrites it only when the current model is one of the two story models.
		/// </summary>
		static Model playermodel = (PedHash)PlayerZeroModelHash;
		/// <summary>
		/// True while a non-story model is applied. ChangeModel and RandomClothes retry while it is
		/// set, and disconnect, arrest and EndTimed clear it when they point targetmodel back at
		/// playermodel.
		/// </summary>
		static bool modelchange = false;
		/// <summary>
		/// Ammo baseline for the "infammo" timed effect; InfAmmo seeds it and RunTimed moves it
		/// every tick.
		/// </summary>
		static int oldammo = 0;
		/// <summary>
		/// Cached mission flag, set in the constructor and refreshed whenever OnTick sees InMission
		/// or IsMissionActive change. RequestCycle's mission gate, UpdateMissionEffectAvailability,
		/// the mission banner and several effects read this cached value rather than polling the
		/// game.
		/// </summary>
		static bool ismission = false;

		/// <summary>
		/// Vehicles created by spawn effects, oldest first. AddSpawn caps it at 32, or 5 during a
		/// mission, and PruneSpawnLists drops dead, missing and distant entries.
		/// </summary>
		public static List<Vehicle> vspawns = new List<Vehicle>();
		/// <summary>
		/// Peds created by spawn effects, oldest first; AddSpawn caps it at 48 and PruneSpawnLists
		/// drops dead, missing and distant entries.
		/// </summary>
		public static List<Ped> nspawns = new List<Ped>();
		/// <summary>
		/// Viewer name per spawned ped handle, drawn by DrawSpawnNamePlates. Every path that
		/// removes a ped from nspawns also removes its entry here.
		/// </summary>
		private static Dictionary<int, string> spawnLabels = new Dictionary<int, string>();
		/// <summary>
		/// Environment.TickCount at which each labelled ped was last seen on screen and not
		/// occluded; drives the name plate grace window.
		/// </summary>
		private static Dictionary<int, int> namePlateLastVisible = new Dictionary<int, int>();

		/// <summary>
		/// Three values saved by SavePlayerAttributes for indices 0 to 2 and written back in the
		/// same order by RestorePlayerAttributes.
		/// </summary>
		private static int[] playerAttributesRanks = new int[3];
		/// <summary>
		/// Saved by SavePlayerAttributes and written back by RestorePlayerAttributes when a story
		/// model returns.
		/// </summary>
		private static int playerDeadEyeLevel = 0;
		/// <summary>
		/// Non-zero component hashes saved before leaving a story model; SavePlayerAttributes
		/// clears the list before each save, so it only holds the latest outfit.
		/// </summary>
		private static List<uint> playerOldClothes = new List<uint>();
		/// <summary>
		/// Saved outfit value; RestorePlayerAttributes skips re-equipping when it is 0.
		/// </summary>
		private static uint playerOutfit = 0;
		/// <summary>
		/// Filled by SaveWeapons when the player turns into an animal and emptied by RestoreWeapons
		/// once a restore finishes.
		/// </summary>
		private static List<WeaponEntry> weapons = new List<WeaponEntry>();

		private TextElement testText;
		/// <summary>
		/// Debug overlay text elements; EnsureStateDebugLines rebuilds the array whenever the
		/// number of lines changes.
		/// </summary>
		private TextElement[] stateDebugLines = null;
		/// <summary>
		/// Last not-ready state logged by RequestCycle. null makes the next deferred request log at
		/// once, and RequestCycle sets it back to null whenever an effect reaches the ready path.
		/// </summary>
		private static string lastNotReadyEffectLogState = null;
		/// <summary>
		/// Environment.TickCount of that last not-ready log line, for the 5000 ms throttle.
		/// </summary>
		private static int lastNotReadyEffectLogTick = 0;
		/// <summary>
		/// Environment.TickCount of the last queue status line, for OnTick's 5000 ms throttle.
		/// </summary>
		private static int lastQueueStallLogTick = 0;
		/// <summary>
		/// Makes the "First tick reached" log line appear once per script load.
		/// </summary>
		private static bool startupBannerShown = false;
		/// <summary>
		/// Last state treated as sent: UpdateGameState sets it whenever it sees a change, and
		/// SendImmediateGameState after a send. Disconnect and F9 set it to null so the next update
		/// counts as a change.
		/// </summary>
		private static string lastGameState = null;
		/// <summary>
		/// Game time of the last ready send. 0 means none yet, which blocks the periodic resend
		/// until a change or poll has sent "ready" once.
		/// </summary>
		private static long lastReadyStateSendGameTime = 0;
		/// <summary>
		/// Relationship group id returned by World.AddRelationshipGroup in the constructor;
		/// SetupCombatPed moves peds into it and the fight effects skip peds already in it.
		/// </summary>
		private static uint fightGroup;
		/// <summary>
		/// Banner text is placed at x = ScaledWidth - margin - estimated width, so each line ends
		/// about this far from the right edge.
		/// </summary>
		private const float BannerRightMargin = 24f;
		/// <summary>
		/// y of the first banner line; each further line, and the toast, is BannerLineSpacing
		/// lower.
		/// </summary>
		private const float BannerTopY = 12f;
		private const float BannerLineSpacing = 26f;
		/// <summary>
		/// Scale of banner and toast text; EstimateBannerWidth uses the same value so the width
		/// guess matches what is drawn.
		/// </summary>
		private const float BannerScale = 0.25f;
		// Empirical width per character at BannerScale 1.0.
		private const float BannerCharWidthAtScale1 = 34f;
		/// <summary>
		/// How long StickyVisible keeps a banner after its condition clears, in game-time
		/// milliseconds.
		/// </summary>
		private const int BannerStickyMs = 750;
		// Each banner line is drawn several times per tick.
		private const int BannerDrawRepeats = 3;

		/// <summary>
		/// Set every tick by UpdateUnavailableBanner; read by RebuildBannerLines and shown in the
		/// debug overlay.
		/// </summary>
		private static bool showUnavailableBanner = false;
		/// <summary>
		/// Set every tick by UpdateMissionRestrictedBanner; read by RebuildBannerLines and shown in
		/// the debug overlay.
		/// </summary>
		private static bool showMissionRestrictedBanner = false;

		/// <summary>Prime the library text-display slot pool with dummy draws.</summary>
		private const int TextPoolSlots = 1024;
		/// <summary>
		/// Dummy draws per PrimeTextPoolSlice call. At 64 per slice, 16 slices go through all 1024
		/// cursor positions before the cursor wraps.
		/// </summary>
		private const int TextPoolPrimeSliceSize = 64;
		/// <summary>
		/// Step between dummy draw positions; cursor 1023 gives 10.23 for both x and y.
		/// </summary>
		private const float TextPoolPrimeStep = 0.01f;
		/// <summary>
		/// Cursor in 0..1023, kept between calls so each slice continues where the previous one
		/// stopped.
		/// </summary>
		private static int textPoolPrimeCursor = 0;
		/// <summary>
		/// Game time of the last priming slice; 0 means never, so the first call always draws.
		/// </summary>
		private static long lastTextPoolPrimeGameTime = 0;

		// F8 toggle for the status banners + short-lived action feedback line. The feedback
		// line lives outside the main banner list so the user still sees it when the
		// banners are hidden.
		private static bool bannersHidden = false;
		/// <summary>
		/// Created on the first DrawToast that has text to show and reused afterwards.
		/// </summary>
		private static TextElement toastElement = null;
		/// <summary>
		/// Current toast text; null means no toast. DrawToast sets it back to null once the toast
		/// has expired.
		/// </summary>
		private static string toastText = null;
		/// <summary>
		/// Game time at which the current toast stops drawing.
		/// </summary>
		private static long toastUntilGameTime = 0;
		/// <summary>
		/// Each ShowToast call shows its text for this long, measured in game time.
		/// </summary>
		private const int ToastDurationMs = 1000;

		/// <summary>
		/// One shared element; DrawSpawnNamePlates changes its caption, position and colour for
		/// each ped it draws.
		/// </summary>
		private static TextElement namePlateText;
		/// <summary>
		/// How long, in Environment.TickCount milliseconds, a plate keeps drawing after its ped was
		/// last seen on screen.
		/// </summary>
		private const int NamePlateGraceMs = 500;
		/// <summary>
		/// Plates are drawn only within this distance and fade from full opacity at
		/// NamePlateFullDistance down to zero here.
		/// </summary>
		private const float NamePlateMaxDistance = 6f;
		private const float NamePlateFullDistance = 3f;
		/// <summary>
		/// Scale for name plate text, also used to estimate its width when centring.
		/// </summary>
		private const float NamePlateScale = 0.32f;
		/// <summary>
		/// PruneSpawnLists hands spawned peds and vehicles back to the engine once they are farther
		/// than this from the player.
		/// </summary>
		private const float SpawnReleaseDistance = 200f;

		// Standing banner strings, rebuilt once per frame from the current banner flags
		// and the user-preference settings.
		private static readonly System.Collections.Generic.List<string> bannerLines =
			new System.Collections.Generic.List<string>();

		/// <summary>
		/// Deadline kept by StickyVisible for the cutscene banner; 0 means it has never been shown.
		/// </summary>
		private static long unavailableBannerStickyUntil = 0;
		/// <summary>
		/// Deadline kept by StickyVisible for the mission banner; 0 means it has never been shown.
		/// </summary>
		private static long missionRestrictedBannerStickyUntil = 0;
		/// <summary>
		/// Banner text elements; EnsureBannerElements only replaces the array when more lines are
		/// needed than it holds.
		/// </summary>
		private static TextElement[] bannerElements = null;

		// True while the player asked us (F10) to keep the debug overlay on until F10 again.
		private static bool stateDebugOverlayPinned = false;

		// F9 hotkey also starts a short auto-dismiss state debug overlay window.
		private static long stateDebugOverlayUntilGameTime = 0;

		/// <summary>
		/// Returns the game folder: the parent of a "scripts" folder when the assembly sits in one,
		/// otherwise the assembly folder itself. Returns null if the lookup throws.
		/// </summary>
		private string GetGameRootDirectory()
		{
			// Any exception from the assembly lookup or the path calls lands in the catch and
			// gives null.
			try
			{
				string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				// The folder name is compared without case, so "Scripts" counts too. Example: an
				// assembly in <game>/scripts gives <game>; one in <game>/mods gives <game>/mods.
				if (!string.IsNullOrEmpty(dir) && string.Equals(Path.GetFileName(dir), "scripts", StringComparison.OrdinalIgnoreCase))
					return Directory.GetParent(dir).FullName;
				// A folder not named scripts, or a null or empty result from GetDirectoryName, is
				// returned unchanged.
				return dir;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Uses the same folder rule as GetGameRootDirectory. Logging failures are swallowed so the
		/// script still loads without a log.
		/// </summary>
		private void InitializeLogging()
		{
			try
			{
				// Repeats the folder rule of GetGameRootDirectory instead of calling it, with its
				// own try.
				string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				if (!string.IsNullOrEmpty(dir) && string.Equals(Path.GetFileName(dir), "scripts", StringComparison.OrdinalIgnoreCase))
				{
					// The log goes to the game folder when the assembly sits in a scripts folder.
					CrowdControl.CrowdControlLog.Initialize(Directory.GetParent(dir).FullName);
					return;
				}
				// With no folder at all, Initialize is never called; the catch below also swallows
				// any exception from Initialize itself.
				if (!string.IsNullOrEmpty(dir))
					CrowdControl.CrowdControlLog.Initialize(dir);
			}
			catch { }
		}

		/// <summary>
		/// Logging and settings must be ready before the client is created, because later steps log
		/// and read settings.
		/// </summary>
		public Main()
		{
			InitializeLogging();
			// Settings come from the game folder; GetGameRootDirectory may return null here and
			// Load receives that value as is.
			CrowdControl.CrowdControlSettings.Load(GetGameRootDirectory());
			// The client is created before the event handlers are wired, because OnTick and
			// OnKeyDown read it.
			client = new CrowdControl.ControlClient();
			// OnShutdown releases spawned entities and stops the client when the script is
			// aborted.
			Aborted += OnShutdown;
			Tick += OnTick;
			KeyDown += OnKeyDown;
			// ProcessExit writes the exit marker too, so an exit that never raises Aborted still
			// leaves one; if both run, the later write replaces the file.
			AppDomain.CurrentDomain.ProcessExit += (s, a) => WriteCleanExitMarker("process-exit");
			// Every ped sent to fight the player is put into this one group. FightNPC and
			// FightNPCs skip peds already in it, so repeated requests pick new peds.
			fightGroup = World.AddRelationshipGroup("CC_FIGHT");

			// Maps every code from the app to its handler. Several codes share one handler that
			// then switches on req.code: the tele_ codes go to Teleport, the weather names to
			// Weather and the model_ codes to ChangeModel. Each handler returns a CrowdResponse,
			// and RequestCycle sends it and records the outcome.
			client.Delegate = new Dictionary<string, CrowdControl.CrowdDelegate>()
			{
				{"givemoney", GiveMoney},
				{"takemoney", TakeMoney},
				{"givexmoney", GiveXMoney},
				{"takexmoney", TakeXMoney},
				{"healplayer", HealPlayer},
				{"damageplayer", DamagePlayer},
				{"fullhealplayer", FullHealPlayer},
				{"killplayer", KillPlayer},
				{"fillhealthcore", FillHealthCore},
				{"emptyhealthcore", EmptyHealthCore},
				{"fillstamina", FillStamina},
				{"emptystamina", EmptyStamina},
				{"fillstaminacore", FillStaminaCore},
				{"emptystaminacore", EmptyStaminaCore},
				{"filldeadeye", FillDeadeye},
				{"emptydeadeye", EmptyDeadeye},
				{"filldeadeyecore", FillDeadeyeCore},
				{"emptydeadeyecore", EmptyDeadeyeCore},
				{"launchplayer", LaunchPlayer},
				{"megalaunchplayer", MegaLaunchPlayer},
				{"wantedup", WantedUp},
				{"wanteddown", WantedDown},
				{"honorgood", HonorGood},
				{"honorneutral", HonorNeutral},
				{"honorbad", HonorBad},
				{"randclothes", RandomClothes},
				{"randhat", RandomHat},
				{"explode", Explode},
				{"explodeplayer", ExplodePlayer},
				{"spawnnpc", SpawnNPC},
				{"spawncrowd", SpawnCrowd},
				{"ambush", Ambush},
				{"fightnpc", FightNPC},
				{"fightnpcs", FightNPCs},
				{"killnpc", KillNPC},
				{"killnpcs", KillNPCs},
				{"launchnpc", LaunchNPC},
				{"launchnpcs", LaunchNPCs},
				{"revivenpcs", ReviveNPCs},
				{"givehatchet", GiveHatchet},
				{"givepistol", GivePistol},
				{"giverevolver", GiveRevolver},
				{"giverepeater", GiveRepeater},
				{"giveshotgun", GiveShotgun},
				{"givesniper", GiveSniper},
				{"giverifle", GiveRifle},
				{"givedynamite", GiveDynamite},
				{"takeweapon", TakeWeapon},
				{"giveammo", GiveAmmo},
				{"takeammo", TakeAmmo},
				{"fillammo", FillAmmo},
				{"emptyammo", EmptyAmmo},
				{"bailcar", BailCar},
				{"spawncar", SpawnCar},
				{"spawnballoon", SpawnBalloon},
				{"spawntrain", SpawnTrain},
				{"killcar", KillCar},
				{"killpcar", KillPlayerCar},
				{"killcars", KillCars},
				{"launchcar", LaunchCar},
				{"launchcars", LaunchCars},
				{"repairpcar", RepairPlayerCar},
				{"repaircars", RepairCars},
				{"bailhorse", BailHorse},
				{"agitate", Agitate},
				{"spawnhorse", SpawnHorse},
				{"killhorse", KillHorse},
				{"killhorses", KillHorses},
				{"launchhorse", LaunchHorse},
				{"launchhorses", LaunchHorses},
				{"revivehorses", ReviveHorses},
				{"tele_valentine", Teleport},
				{"tele_wallace", Teleport},
				{"tele_strawberry", Teleport},
				{"tele_denis", Teleport},
				{"tele_emerald", Teleport},
				{"tele_rhoads", Teleport},
				{"tele_vanhorn", Teleport},
				{"tele_annesburg", Teleport},
				{"tele_polter", Teleport},
				{"tele_blackwater", Teleport},
				{"tele_armadillo", Teleport},
				{"ohko", OHKO},
				{"invin", Invin},
				{"freeze", Freeze},
				{"drunk", Drunk},
				{"spin", Spin},
				{"shake", Shake},
				{"infammo", InfAmmo},
				{"reload", Reload},
				{"infstam", InfStam},
				{"infdead", InfDead},
				{"pacifist", Pacifist},
				{"superjump", SuperJump},
				{"lightning", Lightning},
				{"sunny", Weather},
				{"foggy", Weather},
				{"cloudy", Weather},
				{"rainy", Weather},
				{"snowy", Weather},
				{"blizzard", Weather},
				{"thunderstorm", Weather},
				{"sandstorm", Weather},
				{"model_animal", ChangeModel},
				{"model_stranger", ChangeModel},
				{"model_gang", ChangeModel},
				{"ragdoll", Ragdoll},
				{"test", SendMSG},
				{"voice", PlayVoice},
			};

			// One network cycle runs at construction, so a running app can connect before the
			// first tick.
			client.NetworkCycle();
			// Read once here so that the first tick only calls UpdateMissionEffectAvailability
			// when the state really changes afterwards.
			ismission = RDR2.Game.InMission || RDR2.Game.IsMissionActive;
			// The effect count in the log is the number of Delegate entries, so codes sharing a
			// handler count separately.
			CrowdControl.ControlClient.Log("CrowdControlEffects v" + ModVersion + " loaded (" + client.Delegate.Count + " effects)");
			CrowdControl.ControlClient.Log("Settings: " + CrowdControl.CrowdControlSettings.FormatForLog());
			CrowdControl.ControlClient.Log("F9: force reconnect + state sync + debug overlay");
			CrowdControl.ControlClient.Log("F10: toggle state debug overlay");
			CrowdControl.ControlClient.Log("Log file: " + CrowdControl.CrowdControlLog.LogPath);
			// NetworkCycle above may have connected already; this line is only logged when that
			// first attempt left the client unconnected.
			if (!client.IsConnected)
				CrowdControl.ControlClient.Log("Crowd Control app not connected yet — will retry on 127.0.0.1:58430");
		}

		/// <summary>
		/// Runs once per script tick. Banners are drawn before anything that can throw, so they
		/// still show when the rest of the tick fails.
		/// </summary>
		private unsafe void OnTick(object sender, EventArgs e)
		{
			// frame is incremented first, so the modulo checks below first fire on frames 5, 60,
			// 600 and 1800, never on frame 0.
			frame++;
			DrawBanners();
			// startupBannerShown is static, so this line is logged once per load of the script,
			// not once per connection.
			if (!startupBannerShown)
			{
				startupBannerShown = true;
				CrowdControl.ControlClient.Log("First tick reached (v" + ModVersion + ")");
			}

			// Mission state is polled every tick. The gated-effect availability is only re-sent to
			// Crowd Control when that state flips.
			if ((RDR2.Game.InMission || RDR2.Game.IsMissionActive) != ismission)
			{
				// The new value is stored before UpdateMissionEffectAvailability, which reads
				// ismission to decide which statuses to send.
				ismission = RDR2.Game.InMission || RDR2.Game.IsMissionActive;
				// force makes every gated code be sent again, not only those whose value differs
				// from lastMissionEffectAvailable.
				UpdateMissionEffectAvailability(true);
			}

			// Everything after the banners runs in one try: an exception skips the rest of this
			// tick, is logged by the catch at the end, and the next tick starts over from the top.
			try
			{
				// On disconnect, every cache tied to the session is reset so the next connect
				// starts from a clean state. A pending model swap is pointed back at the saved
				// player model.
				if (client.disconnectmsg)
				{
					Screen.PrintSubtitle("Disconnected from Crowd Control");
					// Clearing the flag makes this block run once per disconnect.
					client.disconnectmsg = false;
					// A null lastGameState makes the next UpdateGameState count as a change, so
					// the state is sent again after reconnecting.
					lastGameState = null;
					lastReadyStateSendGameTime = 0;
					lastNotReadyEffectLogState = null;
					// Clearing the cache makes the next UpdateMissionEffectAvailability send every
					// gated code again even without force.
					lastMissionEffectAvailable.Clear();
					client.ClearDeferredState();
					showUnavailableBanner = false;
					showMissionRestrictedBanner = false;
					unavailableBannerStickyUntil = 0;
					missionRestrictedBannerStickyUntil = 0;
					bannerLines.Clear();
					// A pinned debug overlay is unpinned on disconnect; the F9 window and the
					// always-on setting still apply.
					stateDebugOverlayPinned = false;
					CrowdControl.GameStateCache.Reset();
					// A running model swap is undone by pointing targetmodel at the saved story
					// model; the swap block below applies it once the model has loaded and the
					// player is on foot.
					if (modelchange)
					{
						targetmodel = playermodel;
						modelchange = false;
					}
				}

				// On connect, the game-state cache is filled first, then the state is pushed with
				// force, so the app never sees an empty state.
				if (client.connectmsg)
				{
					Screen.PrintSubtitle("Crowd Control v" + ModVersion + " Connected");
					client.connectmsg = false;
					// The state and snapshot are read fresh here, so the connect push does not
					// depend on values read earlier in this tick.
					string connectState = QueryGameState();
					GameStateDebugSnapshot connectSnapshot = CaptureGameStateDebugSnapshot();
					CrowdControl.GameStateCache.UpdateFromGameTick(
						connectState,
						connectSnapshot.Paused,
						false,
						connectSnapshot.ControlOn,
						BuildGameStateSendContext(connectState, connectSnapshot));
					// force sends the state even when it equals lastGameState, with reason
					// "game-state-change".
					UpdateGameState(true, 0, connectState);
					UpdateMissionEffectAvailability(true);
					// It is called again on every connected tick further down, so this call only
					// makes it happen on the connect tick itself.
					client.EnsureMonitorStarted();
				}

				if (client.message != "")
				{
					// A message left by the client is shown once as a subtitle and then cleared so
					// it is not shown again.
					Screen.PrintSubtitle(client.message);
					client.message = "";
				}

				// arrestframe counts consecutive ticks under arrest. On the first tick the saved
				// player model is requested. After 130 ticks a swapped model is reverted, so the
				// arrest finishes as the story character.
				if (RDR2.Native.PLAYER.IS_PLAYER_BEING_ARRESTED((int)RDR2.Game.Player, true))
				{
					arrestframe++;
					if (arrestframe == 1 && modelchange)
						RDR2.Native.STREAMING.REQUEST_MODEL((uint)playermodel.Hash, true);
					if (arrestframe >= 130 && modelchange)
					{
						targetmodel = playermodel;
						modelchange = false;
						// Clearing targetanimal makes the swap block restore the saved weapons
						// when the player was an animal.
						targetanimal = false;
					}
				}
				else
					arrestframe = 0;

				// Swap the player model once the requested model has loaded
				if (targetmodel != null && RDR2.Game.Player.Character.CurrentVehicle == null && !RDR2.Game.Player.Character.IsOnMount && targetmodel.IsLoaded)
				{
					// Weapons are saved before the player turns into an animal, because the saved
					// list is only restored when changing back.
					if (targetanimal && !isanimal)
					{
						isanimal = true;
						// SaveWeapons appends to the weapons list; only RestoreWeapons empties it,
						// and only when it finishes without an exception.
						SaveWeapons();
					}
					// Every Character read after this call refers to the player's ped as it is
					// after the model change, which is why the handle is read again for each later
					// step.
					RDR2.Native.PLAYER.SET_PLAYER_MODEL(RDR2.Game.Player.Handle, (uint)targetmodel.Hash, true);
					// The player handle is written to global 35 both before and after the model
					// hash is stored in the two global slots.
					RDR2.GlobalCollection globals = RDR2.Game.Globals;
					globals[35].SetInt(RDR2.Game.Player.Character.Handle);
					// MemoryAddress points at the global's first 8-byte slot; adding 39 or 2 to a
					// ulong* moves by that many slots, so the writes land 312 and 16 bytes past
					// each base.
					ulong* modelSlot = globals[40].MemoryAddress + 39;
					ulong* altModelSlot = globals[1935630].MemoryAddress + 2;
					*(long*)modelSlot = targetmodel.Hash;
					*(long*)altModelSlot = targetmodel.Hash;
					globals[35].SetInt(RDR2.Game.Player.Character.Handle);
					// Collision and dynamic physics are switched on explicitly for the ped after
					// the model change.
					RDR2.Native.ENTITY.SET_ENTITY_COLLISION(RDR2.Game.Player.Character.Handle, true, true);
					RDR2.Native.ENTITY.SET_ENTITY_DYNAMIC(RDR2.Game.Player.Character.Handle, true);
					// Only a non-story model marks modelchange. Switching back to a story model
					// restores the saved outfit and attributes and refills health.
					if (targetmodel.Hash != PlayerThreeModelHash && targetmodel.Hash != PlayerZeroModelHash)
						modelchange = true;
					else
					{
						// RestorePlayerAttributes writes back what ChangeModel saved when the
						// player left the story model, then health is set to the maximum.
						RestorePlayerAttributes();
						RDR2.Game.Player.Character.Health = RDR2.Game.Player.Character.MaxHealth;
					}
					if (!targetanimal && isanimal)
					{
						isanimal = false;
						RestoreWeapons();
					}
					else
						isanimal = targetanimal;
					// The model is released and targetmodel cleared so this block runs once for
					// each requested swap.
					RDR2.Native.STREAMING.SET_MODEL_AS_NO_LONGER_NEEDED((uint)targetmodel.Hash);
					targetmodel = null;
					// The ped is placed on the ground last, after targetmodel is cleared, using
					// the handle of the ped as it is now.
					RDR2.Native.ENTITY.PLACE_ENTITY_ON_GROUND_PROPERLY(RDR2.Game.Player.Character.Handle, true);
				}

				// Spawn lists are pruned every 60 ticks rather than every tick.
				if (frame % 60 == 0)
					PruneSpawnLists();

				// State and snapshot are read once here and reused by everything below in this
				// tick.
				string state = QueryGameState();
				// Captured once per tick; the pause send, the cache update, the overlay and the
				// banners below all read this same snapshot.
				GameStateDebugSnapshot snapshot = CaptureGameStateDebugSnapshot();
				// A pause is reported before the cache update, so the app learns of it without
				// waiting for the next periodic send.
				TrySendImmediatePauseUpdate(state, snapshot);
				// Every UpdateFromGameTick call in this file passes false as its third argument.
				CrowdControl.GameStateCache.UpdateFromGameTick(
					state,
					snapshot.Paused,
					false,
					snapshot.ControlOn,
					BuildGameStateSendContext(state, snapshot));

				// Networking runs every 5th tick. While disconnected it only attempts to connect;
				// once connected it drains requests.
				if (frame % 5 == 0 && client != null)
				{
					// While connected, only RequestCycle runs here; NetworkCycle is called only
					// when the client reports it is not connected.
					if (!client.IsConnected)
						client.NetworkCycle();
					else
						RequestCycle();
				}

				// One line every 600 ticks with the connection flag, the state and the client's
				// queue snapshot, whether connected or not.
				if (frame % 600 == 0)
				{
					bool connected = client != null && client.IsConnected;
					CrowdControl.ControlClient.Log(
						"Tick alive: frame=" + frame + " connected=" + connected + " state=" + state +
						(client != null ? " | " + client.GetQueueDebugSnapshot() : ""));
				}

				// Queue-stall logging is throttled to once per 5000 ms of Environment.TickCount.
				// The subtraction stays correct when TickCount wraps.
				if (client != null && client.IsConnected && client.HasPendingWork)
				{
					// Example: with the stamp at 0 and TickCount at 12000, 12000 - 0 >= 5000, so
					// the first stall is logged and the next one not before 17000.
					int nowTick = Environment.TickCount;
					if (nowTick - lastQueueStallLogTick >= 5000)
					{
						lastQueueStallLogTick = nowTick;
						CrowdControl.ControlClient.Log(
							"Queue status: " + client.GetQueueDebugSnapshot() +
							" | state=" + state +
							" effective=" + CrowdControl.GameStateCache.GetEffectiveState() +
							" reason=" + GetGameStateBlockReason() +
							" monitor=" + (client.IsMonitorRunning ? "up" : "DOWN") +
							" msSinceTick=" + CrowdControl.GameStateCache.MillisecondsSinceLastTick);
					}
				}

				// Every 1800 ticks a heartbeat is sent with request id 0.
				if (frame % 1800 == 0 && client != null && client.IsConnected)
				{
					CrowdControl.ControlClient.Log("Heartbeat: connected, state=" + state);
					// The heartbeat is an unprompted CrowdGameUpdate with request id 0 and reason
					// "heartbeat"; TrySend does not throw on a failed send.
					new CrowdControl.CrowdGameUpdate(state, 0).TrySend(CrowdControl.ControlClient.Socket, "heartbeat");
				}

				// Logged every 600 ticks while waiting; the networking block above keeps retrying
				// every 5 ticks meanwhile.
				if (frame % 600 == 0 && client != null && !client.IsConnected)
					CrowdControl.ControlClient.Log("Waiting for Crowd Control on 127.0.0.1:58430...");

				// Runs every tick while connected. UpdateGameState itself decides whether anything
				// is actually sent.
				if (client != null && client.IsConnected)
				{
					// The state read earlier in this tick is passed in, so the value sent matches
					// the one just given to GameStateCache.
					UpdateGameState(false, 0, state);
					client.EnsureMonitorStarted();
				}

				// Banner flags and lines are only updated here, after networking, while
				// DrawBanners runs at the start of the tick; the banners drawn in a tick therefore
				// show what the previous tick decided.
				DrawSpawnNamePlates();
				UpdateUnavailableBanner(state);
				UpdateMissionRestrictedBanner();
				RebuildBannerLines();
				DrawStateDebugOverlay(state, snapshot);
				// Timed effects advance last, once per tick; ProcessTimed calls isReady, which
				// queries the game state again rather than using state.
				ProcessTimed();
			}
			catch (Exception ex)
			{
				// The full exception text, with stack trace, is logged; no message is shown on
				// screen.
				CrowdControl.ControlClient.Log(ex.ToString());
			}
		}

		/// <summary>
		/// Writes a UTC timestamp and the reason to LocalAppData. Any IO error is ignored so
		/// shutdown never throws from here.
		/// </summary>
		public static void WriteCleanExitMarker(string reason)
		{
			try
			{
				// Kept under LocalApplicationData, so the marker does not depend on the game or
				// scripts folder.
				string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrowdControlRDR2");
				Directory.CreateDirectory(dir);
				// The file holds a round-trip ("o") UTC timestamp, a "|" and the reason; each call
				// overwrites it.
				File.WriteAllText(Path.Combine(dir, "clean-exit.txt"), DateTime.UtcNow.ToString("o") + "|" + reason);
				CrowdControl.ControlClient.Log("Clean exit marker written (" + reason + ")");
			}
			catch { }
		}

		/// <summary>
		/// Releases spawned entities and stops the client when the script is aborted.
		/// </summary>
		private void OnShutdown(object sender, EventArgs e)
		{
			// The marker is written before cleanup, so it is on disk even if releasing entities
			// fails.
			WriteCleanExitMarker("script-shutdown");
			// All entity cleanup shares one try; an exception stops the remaining releases, but
			// the client is still stopped below.
			try
			{
				// Plate timestamps are cleared before and after releasing peds; spawnLabels is
				// only cleared afterwards.
				namePlateLastVisible.Clear();
				// Spawned peds and vehicles are handed back to the engine rather than deleted, so
				// they stay in the world after the script stops.
				foreach (Ped p in nspawns)
				{
					if (p != null && p.Exists())
						ReleasePedToEngine(p);
				}
				nspawns.Clear();
				spawnLabels.Clear();
				namePlateLastVisible.Clear();

				foreach (Vehicle v in vspawns)
				{
					if (v != null && v.Exists())
						ReleaseVehicleToEngine(v);
				}
				vspawns.Clear();
			}
			catch { }

			// Stopped outside the try so it runs even if cleanup threw; setting client to null
			// makes the later null checks skip client work.
			if (client != null)
			{
				client.Stop();
				client = null;
			}
		}

		/// <summary>
		/// Forwards to the Crowd Control client log.
		/// </summary>
		public static void Log(object message)
		{
			// Static so the static effect handlers can log without a client reference.
			CrowdControl.ControlClient.Log(message);
		}

		/// <summary>Returns true when a cutscene is up — Crowd Control must not run effects then.</summary>
		private static bool IsCutsceneActive()
		{
			// An exception from the native call is caught and counts as no cutscene.
			try
			{
				if (RDR2.Native.Function.Call<bool>(2321768374031956890ul))
					return true;
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Player control can be off while riding or driving even when the player is
		/// alive. Do not treat those as badPlayerState.
		/// </summary>
		private static bool IsPlayerControllable()
		{
			if (RDR2.Game.Player.IsControlOn)
				return true;

			RDR2.Ped ped = RDR2.Game.Player.Character;
			if (ped != null && (ped.CurrentVehicle != null || ped.IsOnMount))
				return true;

			// Only a ped with control off while on foot, or no ped at all, returns false.
			return false;
		}

		/// <summary>
		/// Live game-state detection.
		/// States: ready, paused, badPlayerState, loading, cutscene, unknown.
		/// </summary>
		public static string QueryGameState()
		{
			// Checks run in a fixed priority and the first match wins: paused, then loading, then
			// cutscene, then the death, arrest and control checks that all give "badPlayerState".
			try
			{
				if (RDR2.Game.IsPaused)
					return "paused";
				if (RDR2.Game.IsLoading)
					return "loading";
				if (IsCutsceneActive())
					return "cutscene";

				// Both the Player and its ped are checked for death, so either one reporting dead
				// blocks effects.
				if (RDR2.Game.Player.IsDead)
					return "badPlayerState";
				if (RDR2.Native.PLAYER.IS_PLAYER_BEING_ARRESTED((int)RDR2.Game.Player, true))
					return "badPlayerState";

				RDR2.Ped ped = RDR2.Game.Player.Character;
				if (ped != null && ped.IsDead)
					return "badPlayerState";

				if (!IsPlayerControllable())
					return "badPlayerState";

				return "ready";
			}
			catch (System.Exception ex)
			{
				// On an exception only the pause and loading flags are tried again; if one of them
				// throws as well, that exception leaves this method.
				CrowdControl.ControlClient.Log("QueryGameState failed: " + ex.Message);
				if (RDR2.Game.IsPaused)
					return "paused";
				if (RDR2.Game.IsLoading)
					return "loading";
				return "unknown";
			}
		}

		/// <summary>True when the game can safely apply a CC effect this frame.</summary>
		public static bool isReady()
		{
			// Queries the game every call; nothing is cached, so two calls in one tick can differ.
			return QueryGameState() == "ready";
		}

		/// <summary>
		/// Sends game:status to Crowd Control on change, on poll, and periodically while ready.
		/// </summary>
		private void UpdateGameState(bool force = false, int gameUpdateRequestId = 0, string stateOverride = null)
		{
			// Does nothing while disconnected, so lastGameState keeps its value, or its null after
			// a disconnect, until a connection exists.
			if (CrowdControl.ControlClient.Socket == null || client == null || !client.IsConnected)
				return;

			// OnTick and the reconnect paths pass a state they already read; a poll from
			// RequestCycle passes none, so a fresh query is made.
			string state = stateOverride ?? QueryGameState();
			bool stateChanged = force || state != lastGameState;
			// The periodic resend needs a previous ready send, because lastReadyStateSendGameTime
			// 0 means none has happened yet.
			bool periodicReadyResend =
				state == "ready" &&
				gameUpdateRequestId == 0 &&
				!stateChanged &&
				lastReadyStateSendGameTime > 0 &&
				(RDR2.Game.GameTime - lastReadyStateSendGameTime) >= ReadyStateResendIntervalMs;
			// Example: last ready send at game time 10000, now 10600 with the state still ready:
			// 600 >= 500, so it is sent again as "ready-resend".
			if (stateChanged)
			{
				CrowdControl.ControlClient.Log(
					"Game state -> " + state + " | effective=" + CrowdControl.GameStateCache.GetEffectiveState());
				// lastGameState changes before the send, so a failed TrySend still counts as sent
				// and is not retried until the next change or resend.
				lastGameState = state;
			}

			// Nothing is sent when the state is unchanged, this is not a poll, and the resend
			// interval has not passed.
			if (!stateChanged && gameUpdateRequestId == 0 && !periodicReadyResend)
				return;

			// A poll reply takes precedence for the reason; a forced send is reported as
			// "game-state-change" even when nothing changed.
			string reason = gameUpdateRequestId != 0 ? "game-poll-reply" :
				(periodicReadyResend ? "ready-resend" : "game-state-change");
			// A poll's request id goes back in the update; unprompted updates carry 0.
			new CrowdControl.CrowdGameUpdate(state, gameUpdateRequestId).TrySend(
				CrowdControl.ControlClient.Socket,
				reason);

			// Only ready sends restart the resend timer, so a stretch of non-ready states does not
			// delay the next ready resend.
			if (state == "ready")
				lastReadyStateSendGameTime = RDR2.Game.GameTime;
		}

		/// <summary>
		/// Skipped when the last state sent was already "paused", so a held pause menu sends this
		/// only once.
		/// </summary>
		private void TrySendImmediatePauseUpdate(string currentState, GameStateDebugSnapshot snapshot)
		{
			// Example: on the first paused tick with lastGameState "ready" the update is sent; on
			// the next paused tick lastGameState is already "paused" and this returns at once.
			if (!snapshot.Paused || lastGameState == "paused")
				return;

			SendImmediateGameState("paused", snapshot, "pause menu active");
		}

		/// <summary>
		/// The cache is updated even when disconnected. lastGameState only changes when a send was
		/// attempted.
		/// </summary>
		private void SendImmediateGameState(string state, GameStateDebugSnapshot snapshot, string reason)
		{
			// The cache receives the given state rather than a fresh query, so "paused" is cached
			// at once.
			CrowdControl.GameStateCache.UpdateFromGameTick(
				state,
				snapshot.Paused,
				false,
				snapshot.ControlOn,
				BuildGameStateSendContext(state, snapshot));

			if (client == null || !client.IsConnected || CrowdControl.ControlClient.Socket == null)
				return;

			new CrowdControl.CrowdGameUpdate(state, 0).TrySend(
				CrowdControl.ControlClient.Socket,
				"immediate-" + reason);
			// Setting lastGameState here means the UpdateGameState later in the same tick sees no
			// change when QueryGameState also reports "paused".
			lastGameState = state;
		}

		/// <summary>
		/// Any field not reached before an exception stays false, the default.
		/// </summary>
		private GameStateDebugSnapshot CaptureGameStateDebugSnapshot()
		{
			// Every field starts false, so a snapshot taken when an early read throws shows the
			// remaining flags as false.
			GameStateDebugSnapshot s = default(GameStateDebugSnapshot);
			try
			{
				s.Paused = RDR2.Game.IsPaused;
				s.Loading = RDR2.Game.IsLoading;
				s.Cutscene = IsCutsceneActive();
				// ControlOn is the raw IsControlOn flag, unlike IsPlayerControllable, which also
				// accepts a mount or a vehicle.
				s.ControlOn = RDR2.Game.Player.IsControlOn;
				s.InMission = RDR2.Game.InMission || RDR2.Game.IsMissionActive;
				s.PlayerDead = RDR2.Game.Player.IsDead;
				s.Arrested = RDR2.Native.PLAYER.IS_PLAYER_BEING_ARRESTED((int)RDR2.Game.Player, true);
				RDR2.Ped ped = RDR2.Game.Player.Character;
				// OnMount and InVehicle stay false when the player has no ped.
				if (ped != null)
				{
					s.OnMount = ped.IsOnMount;
					s.InVehicle = ped.CurrentVehicle != null;
				}
			}
			catch { }
			return s;
		}

		/// <summary>
		/// Builds one line of key=value pairs, each flag written as 1 or 0. Example: "state=ready
		/// paused=0 loading=0 cutscene=0 control=1 mission=0 dead=0 arrested=0 mount=1 vehicle=0".
		/// </summary>
		private static string BuildGameStateSendContext(string state, GameStateDebugSnapshot snapshot)
		{
			return string.Format(
				"state={0} paused={1} loading={2} cutscene={3} control={4} mission={5} dead={6} arrested={7} mount={8} vehicle={9}",
				state,
				snapshot.Paused ? 1 : 0,
				snapshot.Loading ? 1 : 0,
				snapshot.Cutscene ? 1 : 0,
				snapshot.ControlOn ? 1 : 0,
				snapshot.InMission ? 1 : 0,
				snapshot.PlayerDead ? 1 : 0,
				snapshot.Arrested ? 1 : 0,
				snapshot.OnMount ? 1 : 0,
				snapshot.InVehicle ? 1 : 0);
		}

		/// <summary>
		/// Uses the same order as QueryGameState, plus a check for a stale tick cache. Returns
		/// "unknown" when nothing blocks.
		/// </summary>
		private static string GetGameStateBlockReason()
		{
			try
			{
				if (RDR2.Game.IsPaused)
					return "Game.IsPaused";
				if (RDR2.Game.IsLoading)
					return "Game.IsLoading";
				if (IsCutsceneActive())
					return "cutscene active";

				if (RDR2.Game.Player.IsDead)
					return "player dead";
				if (RDR2.Native.PLAYER.IS_PLAYER_BEING_ARRESTED((int)RDR2.Game.Player, true))
					return "player arrested";

				RDR2.Ped ped = RDR2.Game.Player.Character;
				if (ped != null && ped.IsDead)
					return "character dead";

				if (!IsPlayerControllable())
					return "player not controllable";

				// A stale tick cache is checked last, so it is only reported when every live check
				// passes.
				if (CrowdControl.GameStateCache.IsTickStale)
					return "tick stale (" + CrowdControl.GameStateCache.MillisecondsSinceLastTick + "ms)";
			}
			catch { }

			// An exception inside the checks also ends here and gives "unknown".
			return "unknown";
		}

		/// <summary>
		/// Log suffix for a deferred effect: the queried state, the cache's effective state, the
		/// block reason, the stale flag as 1 or 0 and the milliseconds since the cache's last tick.
		/// </summary>
		private static string GetNotReadyStateDebug(string gameState)
		{
			return "state=" + gameState +
				" effective=" + CrowdControl.GameStateCache.GetEffectiveState() +
				" reason=" + GetGameStateBlockReason() +
				" tickStale=" + (CrowdControl.GameStateCache.IsTickStale ? "1" : "0") +
				" msSinceTick=" + CrowdControl.GameStateCache.MillisecondsSinceLastTick;
		}

		/// <summary>
		/// Processes up to five queued requests per call (effect starts, effect stops,
		/// and game:status polls).
		/// </summary>
		public void RequestCycle()
        {
			try
			{
                // Returns quietly when the client is gone; the outer catch also covers a client
                // that throws while being drained.
                if (client == null)
                    return;

                // processed counts only effect stops and effects that ran. Game polls continue
                // without counting, and a deferral, mission gate, null response or exception ends
                // the cycle with break.
                int processed = 0;
                CrowdControl.CrowdRequest req;
                // Each loop takes one request from the client; requests not taken before a break
                // stay with the client for the next cycle.
                while (client.TryGetNextEffectRequest(out req))
                {
                if (req.IsGameUpdate())
                {
                    CrowdControl.ControlClient.Log("Request recv: GameUpdate id=" + req.GetReqID());
                    // Polls are answered with force and the poll's id, so a reply goes out even
                    // when the state has not changed; no effect runs.
                    UpdateGameState(true, req.GetReqID());
                    continue;
                }

                if (req.IsEffectStop())
                {
                    HandleEffectStopRequest(req);
                    processed++;
                    if (processed >= 5)
                        break;
                    continue;
                }

				// code is the raw field from the JSON and may be null when it was missing; the
				// Delegate lookup then throws ArgumentNullException, which the general catch below
				// reports as a failure.
				string code = req.GetReqCode();
				// Groups resends of one request; it is null when the app sent no requestID, and
				// the duplicate calls below then receive null.
				string logicalKey = req.GetLogicalRequestKey();

				// A fresh query for each request, so a state change between two requests in the
				// same cycle is noticed.
				string immediateState = QueryGameState();
                // The effect is deferred while the game is not ready. A retry response goes out
                // only when the client says a deferred retry may be sent.
                if (immediateState != "ready")
                {
                    // The request is handed to the client's deferred store before
                    // TrySendDeferredRetry decides whether this one gets a retry response.
                    client.DeferUntilReady(req);
					if (client.TrySendDeferredRetry(req))
					{
						new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY).TrySend(
							CrowdControl.ControlClient.Socket);
					}

					int nowTick = Environment.TickCount;
					// The log line is written once per new state, or again after 5000 ms in the
					// same state.
					if (immediateState != lastNotReadyEffectLogState || nowTick - lastNotReadyEffectLogTick >= 5000)
					{
						CrowdControl.ControlClient.Log(
							"Effect deferred (not ready): " + code + " " + req.GetInboundDebugInfo() +
							" | " + GetNotReadyStateDebug(immediateState));
						lastNotReadyEffectLogState = immediateState;
						lastNotReadyEffectLogTick = nowTick;
					}

					// break, not continue: no more requests are taken this cycle while the game is
					// not ready.
					break;
				}

				// Reaching this point means the game was ready, so the not-ready log state is
				// cleared and any deferred record for this request is dropped.
				lastNotReadyEffectLogState = null;

                // Both deferred records are dropped before the mission check; a mission-gated
                // request is deferred again just below.
                client.ClearDeferredRequest(req);
				client.ClearDeferredRetryTracking(req);

                // Mission-gated effects (teleports, model changes) are retried once the mission ends.
                if (MissionGatedEffectSet.Contains(code) && ismission)
                {
                    // Unlike the not-ready path, this retry is sent every time the request reaches
                    // the gate, without asking TrySendDeferredRetry.
                    new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY).TrySend(
                        CrowdControl.ControlClient.Socket);
                    client.DeferUntilReady(req);
                    CrowdControl.ControlClient.Log("Effect deferred (mission): " + code + " " + req.GetInboundDebugInfo());
                    break;
                }

                // Logged before the handler runs, so a handler that throws still leaves a start
                // line in the log.
                CrowdControl.ControlClient.Log("Effect start: " + req.GetInboundDebugInfo());
                try
                {
					// Calling an unknown code throws KeyNotFoundException, which is caught below
					// as a failure.
					CrowdControl.CrowdResponse resp = client.Delegate[code](client, req);
					// A null result from an effect is reported as a failure, both for this id and
					// for duplicates sharing the logical key.
					if (resp == null)
					{
						// The same message text is used for the null response, the unknown code
						// and the thrown exception.
						string nullMessage = "Request error for '" + code + "'";
						CrowdControl.ControlClient.Log("Effect done: code=" + code + " id=" + req.GetReqID() + " status=failure (null response)");
						new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_FAILURE, nullMessage).TrySend(
							CrowdControl.ControlClient.Socket);
						client.RecordRequestOutcome(req, CrowdControl.CrowdResponse.Status.STATUS_FAILURE, nullMessage);
						client.SendResponsesForDeferredDuplicates(CrowdControl.CrowdResponse.Status.STATUS_FAILURE, code, nullMessage, logicalKey);
						break;
					}
					// Any duplicates with the same logical key get the same success or failure
					// outcome. A retry outcome leaves them untouched.
					CrowdControl.CrowdResponse.Status outcome = (CrowdControl.CrowdResponse.Status)resp.status;
					// Timed effects return STATUS_SUCCESS_ONESHOT here: their success with time
					// remaining was already sent inside the handler, and CrowdResponse.Send drops
					// this one. For that status, as for retry, no duplicate responses are sent.
					CrowdControl.ControlClient.Log("Effect done: code=" + code + " id=" + req.GetReqID() + " status=" + outcome);
					resp.TrySend(CrowdControl.ControlClient.Socket);
                    // Every status is recorded, including retry and one-shot, with the response's
                    // message.
                    client.RecordRequestOutcome(req, outcome, resp.message);
                    if (outcome == CrowdControl.CrowdResponse.Status.STATUS_SUCCESS)
					{
						// Send the result for duplicate ids only; do not start deferred duplicates.
						client.SendResponsesForDeferredDuplicates(CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, code, "", logicalKey);
					}
                    else if (outcome == CrowdControl.CrowdResponse.Status.STATUS_FAILURE)
                        client.SendResponsesForDeferredDuplicates(CrowdControl.CrowdResponse.Status.STATUS_FAILURE, code, resp.message, logicalKey);
                }
				catch (KeyNotFoundException)
                {
                    // Same failure handling as a null response, but without an "Effect done" log
                    // line.
                    string errMessage = "Request error for '" + code + "'";
                    new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_FAILURE, errMessage).TrySend(
                        CrowdControl.ControlClient.Socket);
                    client.RecordRequestOutcome(req, CrowdControl.CrowdResponse.Status.STATUS_FAILURE, errMessage);
                    client.SendResponsesForDeferredDuplicates(CrowdControl.CrowdResponse.Status.STATUS_FAILURE, code, errMessage, logicalKey);
                    break;
                }
                catch (Exception ex)
                {
                    // Per-effect native errors must not kill the whole tick / RequestCycle.
                    CrowdControl.ControlClient.Log("Effect error: code=" + code + " " + ex.Message);
                    // The exception message goes only to the log; the app receives the generic
                    // message.
                    string errMessage = "Request error for '" + code + "'";
                    new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_FAILURE, errMessage).TrySend(
                        CrowdControl.ControlClient.Socket);
                    client.RecordRequestOutcome(req, CrowdControl.CrowdResponse.Status.STATUS_FAILURE, errMessage);
                    client.SendResponsesForDeferredDuplicates(CrowdControl.CrowdResponse.Status.STATUS_FAILURE, code, errMessage, logicalKey);
                    break;
                }

				// Reached for success, retry and one-shot outcomes; at five the cycle stops and
				// the rest waits for the next networking tick.
				processed++;
				if (processed >= 5)
					break;
				}
			}
			catch (Exception ex)
			{
				// An exception outside the per-effect try, for example from the client queue or a
				// stop request, is logged and ends this cycle; the next networking tick calls
				// again.
				CrowdControl.ControlClient.Log("RequestCycle error (recovered): " + ex.ToString());
			}
		}

		/// <summary>
		/// Stops timed effects matching the requested code (empty code = all timed effects).
		/// </summary>
		private void HandleEffectStopRequest(CrowdControl.CrowdRequest req)
		{
			// A null, empty or blank code stops every timed effect; any other code stops only
			// entries whose code matches exactly.
			int stopped = StopTimedEffects(req.GetReqCode());
			CrowdControl.ControlClient.Log(
				"Effect stop: " + req.GetInboundDebugInfo() + " stopped=" + stopped);
			// A stop is always answered with success, even when nothing was running; only the
			// message tells the two cases apart.
			new CrowdControl.CrowdResponse(
				req.GetReqID(),
				CrowdControl.CrowdResponse.Status.STATUS_SUCCESS,
				stopped > 0 ? "Stopped " + stopped + " timed effect(s)" : "No active timed effect").TrySend(
				CrowdControl.ControlClient.Socket);
		}

		/// <summary>
		/// End active timed effects immediately.
		/// </summary>
		public static int StopTimedEffects(string code)
		{
			if (string.IsNullOrWhiteSpace(code))
				return StopAllTimedEffects();

			// Matches are collected first, because removing from timers inside a foreach over
			// timers would throw InvalidOperationException.
			var toEnd = new System.Collections.Generic.List<TimerEntry>();
			foreach (TimerEntry t in timers)
			{
				if (t.code == code)
					toEnd.Add(t);
			}

			foreach (TimerEntry t in toEnd)
			{
				// EndTimed sends STATUS_STOP for the entry's original request id before undoing
				// the effect.
				EndTimed(t);
				timers.Remove(t);
			}

			// Returns how many entries were ended; with the code uniqueness kept by StartTimed
			// this is 0 or 1.
			return toEnd.Count;
		}

		/// <summary>
		/// The list is copied first because EndTimed sends responses, and the loop must not depend
		/// on timers staying unchanged.
		/// </summary>
		public static int StopAllTimedEffects()
		{
			// Copies the list, so the ended entries can still be counted after timers is cleared.
			var toEnd = new System.Collections.Generic.List<TimerEntry>(timers);
			foreach (TimerEntry t in toEnd)
				EndTimed(t);
			// Cleared only after every entry has been ended; an exception in EndTimed leaves all
			// entries in the list.
			timers.Clear();
			return toEnd.Count;
		}

		private void OnKeyDown(object sender, KeyEventArgs e)
		{
			// F8 toggle: hide our status banners.
			if (e.KeyCode == Keys.F8)
			{
				// Only the banner lines are hidden; the toast that follows is still drawn.
				bannersHidden = !bannersHidden;
				CrowdControl.ControlClient.Log("F8: status banners " + (bannersHidden ? "HIDDEN" : "SHOWN"));
				ShowToast(bannersHidden
					? "Crowd Control status text hidden"
					: "Crowd Control status text shown");
				return;
			}

			if (e.KeyCode == Keys.F10)
			{
				ToggleStateDebugOverlay();
				return;
			}

			// Any key other than F8, F9 and F10 is ignored.
			if (e.KeyCode != Keys.F9)
				return;

			HandleForceReconnectHotkey();
		}

		// F10 pins the overlay on until pressed again.
		private void ToggleStateDebugOverlay()
		{
			// Pinning does not depend on a connection; the overlay reads a null or disconnected
			// client as "Connected: NO".
			stateDebugOverlayPinned = !stateDebugOverlayPinned;
			CrowdControl.ControlClient.Log(
				"F10: state debug overlay " + (stateDebugOverlayPinned ? "ON" : "OFF"));
		}

		/// <summary>
		/// Opens the timed overlay window before checking the client, so F9 shows the overlay even
		/// without a client.
		/// </summary>
		private void HandleForceReconnectHotkey()
		{
			// DrawStateDebugOverlay shows the overlay until GameTime reaches this value, so F9
			// opens the window even when the reconnect fails.
			stateDebugOverlayUntilGameTime = RDR2.Game.GameTime + CrowdControl.CrowdControlSettings.StateDebugHotkeyDurationMs;
			CrowdControl.ControlClient.Log("F9: force reconnect + state sync requested");
			if (client == null)
				return;

			// The client's own reconnect runs first; IsConnected is read afterwards to choose
			// between the success and failure paths.
			client.ForceReconnect();
			// The flags are cleared so the regular tick does not print a second connect or
			// disconnect subtitle for this reconnect.
			client.connectmsg = false;
			client.disconnectmsg = false;
			// Same resets as a disconnect for these three fields, so the forced sends below go out
			// and the ready resend timer starts again.
			lastGameState = null;
			lastReadyStateSendGameTime = 0;
			lastNotReadyEffectLogState = null;

			// On success the state is pushed with force and all gated codes are resent, as on a
			// normal connect.
			if (client.IsConnected)
			{
				string reconnectState = QueryGameState();
				GameStateDebugSnapshot reconnectSnapshot = CaptureGameStateDebugSnapshot();
				CrowdControl.GameStateCache.UpdateFromGameTick(
					reconnectState,
					reconnectSnapshot.Paused,
					false,
					reconnectSnapshot.ControlOn,
					BuildGameStateSendContext(reconnectState, reconnectSnapshot));
				// force sends even when the state equals the one last sent before the reconnect.
				UpdateGameState(true, 0, reconnectState);
				UpdateMissionEffectAvailability(true);
				client.EnsureMonitorStarted();
				Screen.PrintSubtitle("Crowd Control v" + ModVersion + " Reconnected (F9)");
			}
			else
			{
				Screen.PrintSubtitle("Crowd Control reconnect failed (F9)");
			}
		}

		/// <summary>
		/// Only the "cutscene" state raises this banner.
		/// </summary>
		private void UpdateUnavailableBanner(string queryState)
		{
			// Only the queried state decides; a cutscene reported by the cache alone does not
			// raise the banner.
			bool raw = queryState == "cutscene";
			// Example: a one-tick cutscene keeps the banner flag true for the next 750 ms of game
			// time.
			showUnavailableBanner = StickyVisible(raw, ref unavailableBannerStickyUntil);
		}

		/// <summary>
		/// Keeps a precondition banner drawn briefly after conditions clear so that
		/// lines do not blink for a single tick.
		/// </summary>
		private static bool StickyVisible(
			bool rawVisible,
			ref long stickyUntilGameTime)
		{
			// Example: condition true at game time 5000 sets the deadline to 5750; later calls
			// with the condition false return true until GameTime reaches 5750.
			long now = RDR2.Game.GameTime;
			if (rawVisible)
			{
				stickyUntilGameTime = now + BannerStickyMs;
				return true;
			}
			// A deadline of 0 means the banner was never shown, so false is returned.
			return stickyUntilGameTime > 0 && now < stickyUntilGameTime;
		}

		/// <summary>
		/// Rough width, not a measured one. Example: 20 characters at scale 0.25 gives 20 * 34 *
		/// 0.25 = 170.
		/// </summary>
		private static float EstimateTextWidth(string text, float scale)
		{
			return text.Length * BannerCharWidthAtScale1 * scale;
		}

		private static float EstimateBannerWidth(string text)
		{
			// Uses the banner scale, so toast and banner widths are estimated alike.
			return EstimateTextWidth(text, BannerScale);
		}

		/// <summary>
		/// Rebuild bannerLines from the current banner flags and settings.
		/// </summary>
		private void RebuildBannerLines()
		{
			// Rebuilt from scratch every tick, so a cleared flag or a turned-off setting removes
			// its line on the next rebuild.
			bannerLines.Clear();
			// Each line needs both its flag and its setting; the mission flag already includes the
			// setting, the cutscene flag does not.
			if (showUnavailableBanner && CrowdControl.CrowdControlSettings.ShowCutsceneBanner)
				bannerLines.Add("[CC] Effects queue in cutscenes");
			if (showMissionRestrictedBanner && CrowdControl.CrowdControlSettings.ShowMissionRestrictedBanner)
				bannerLines.Add("[CC] Some effects unavailable in missions");
		}

		/// <summary>
		/// The array only grows. A shorter banner list reuses the existing elements.
		/// </summary>
		private void EnsureBannerElements(int lineCount)
		{
			// Example: two elements exist and one line is needed, so the array is kept; with three
			// needed it is rebuilt.
			if (bannerElements != null && bannerElements.Length >= lineCount)
				return;
			// Elements are created with fixed y rows and x 0; DrawBanners sets the caption and the
			// x position before every draw.
			bannerElements = new TextElement[lineCount];
			for (int i = 0; i < lineCount; i++)
			{
				bannerElements[i] = new TextElement(
					"",
					new PointF(0f, BannerTopY + i * BannerLineSpacing),
					BannerScale,
					Color.FromArgb(220, 255, 200, 80),
					Alignment.Left,
					false,
					true
				);
			}
		}

		/// <summary>
		/// A non-positive interval disables priming. At most one slice is drawn per interval of
		/// game time.
		/// </summary>
		private static void PrimeTextPoolSlice(int slots)
		{
			// Read every call, so a change to the setting takes effect on the next draw.
			int intervalMs = CrowdControl.CrowdControlSettings.TextPoolPrimeIntervalMs;
			if (intervalMs <= 0)
				return;

			long now = RDR2.Game.GameTime;
			// Example: interval 1000 ms, last slice at 20000, now 20400: 400 < 1000, so nothing is
			// drawn.
			if (lastTextPoolPrimeGameTime > 0 && now - lastTextPoolPrimeGameTime < intervalMs)
				return;
			// The time is stored before drawing, so a slice that throws still waits a full
			// interval before the next attempt.
			lastTextPoolPrimeGameTime = now;

			try
			{
				// One blank string is built per slice and reused for every draw in it.
				string blank = RDR2.Native.MISC.VAR_STRING(10, "LITERAL_STRING", " ");
				// Scale 0.1 and an all-zero colour, alpha included, are set once before the loop.
				RDR2.Native.UIDEBUG._BG_SET_TEXT_SCALE(0.1f, 0.1f);
				RDR2.Native.UIDEBUG._BG_SET_TEXT_COLOR(0, 0, 0, 0);
				// Draws invisible one-space text. The cursor cycles through 1024 positions, so px
				// runs from 0 to 10.23 and then wraps.
				for (int i = 0; i < slots; i++)
				{
					float px = textPoolPrimeCursor * TextPoolPrimeStep;
					RDR2.Native.UIDEBUG._BG_DISPLAY_TEXT(blank, px, px);
					// Example: cursor 1023 draws at 10.23, then wraps to 0.
					textPoolPrimeCursor = (textPoolPrimeCursor + 1) % TextPoolSlots;
				}
			}
			catch { }
		}

		private static void ShowToast(string text)
		{
			// A new toast replaces any toast on screen and restarts its 1000 ms window.
			toastText = text;
			toastUntilGameTime = RDR2.Game.GameTime + ToastDurationMs;
		}

		/// <summary>
		/// An expired toast clears its text, so the timestamp check is skipped until ShowToast runs
		/// again.
		/// </summary>
		private void DrawToast()
		{
			if (toastText == null || RDR2.Game.GameTime >= toastUntilGameTime)
			{
				toastText = null;
				return;
			}

			// Created only when there is text to show.
			if (toastElement == null)
			{
				toastElement = new TextElement(
					"",
					PointF.Empty,
					BannerScale,
					Color.FromArgb(230, 235, 235, 235),
					Alignment.Left,
					false,
					true
				);
			}

			// Draw the toast below any visible banners.
			int offset = bannersHidden ? 0 : bannerLines.Count;
			// Example: banners shown with two lines puts the toast at y = 12 + 2 * 26 = 64; with
			// banners hidden it takes the first row at 12.
			toastElement.Caption = toastText;
			toastElement.Position = new PointF(
				Screen.ScaledWidth - BannerRightMargin - EstimateBannerWidth(toastText),
				BannerTopY + offset * BannerLineSpacing);
			for (int i = 0; i < BannerDrawRepeats; i++)
				toastElement.ScaledDraw();
		}

		private void DrawBanners()
		{
			// All drawing is inside one try; an exception skips the rest of this frame's banners
			// and is not logged.
			try
			{
				DrawToast();

				// The toast is drawn before this early return, so it still shows when the banners
				// are hidden.
				if (bannersHidden || bannerLines.Count == 0)
					return;

				// Grows the element array when needed; a shorter list reuses the first elements.
				EnsureBannerElements(bannerLines.Count);

				float right = Screen.ScaledWidth;
				for (int i = 0; i < bannerLines.Count; i++)
				{
					string text = bannerLines[i];
					TextElement el = bannerElements[i];
					el.Caption = text;
					// Example: ScaledWidth 1280 and the 31-character cutscene line: width 31 * 34
					// * 0.25 = 263.5, so x = 1280 - 24 - 263.5 = 992.5.
					el.Position = new PointF(
						right - BannerRightMargin - EstimateBannerWidth(text),
						BannerTopY + i * BannerLineSpacing);
					for (int r = 0; r < BannerDrawRepeats; r++)
						el.ScaledDraw();
				}
				// Priming only runs when banner lines were drawn, because the early return above
				// skips it.
				PrimeTextPoolSlice(TextPoolPrimeSliceSize);
			}
			catch { }
		}

		/// <summary>
		/// Draw viewer-name plates above spawned NPCs while they are nearby and
		/// (recently) onscreen.
		/// </summary>
		private void DrawSpawnNamePlates()
		{
			try
			{
				// Returns before any drawing when plates are turned off or no spawned ped has a
				// label.
				if (!CrowdControl.CrowdControlSettings.ShowCrowdControlNamePlates || spawnLabels.Count == 0)
					return;

				Ped player = RDR2.Game.Player?.Character;
				if (player == null || !player.Exists())
					return;

				// The player position is read once and used for every ped's distance.
				Vector3 playerPos = player.Position;
				// Iterates over a copy, so a change to nspawns during drawing cannot break the
				// loop.
				Ped[] snapshot = nspawns.ToArray();
				// The array copy is walked, so a change to nspawns during drawing does not break
				// the loop.
				foreach (Ped p in snapshot)
				{
					// Each ped has its own try; an exception skips only that ped's plate.
					try
					{
						// Dead or missing peds get no plate; PruneSpawnLists removes them from the
						// lists later.
						if (p == null || !p.Exists() || p.IsDead)
							continue;

						string viewer;
						// Peds spawned without a viewer name have no label entry and are skipped.
						if (!spawnLabels.TryGetValue(p.Handle, out viewer) || string.IsNullOrEmpty(viewer))
							continue;

						// Distance is checked before the on-screen test, so peds beyond 6 units do
						// not update their last-seen time.
						float dist = p.Position.DistanceTo(playerPos);
						if (dist > NamePlateMaxDistance)
							continue;

						// Uses Environment.TickCount, not game time, for the grace window.
						int now = Environment.TickCount;
						// IsOnScreen alone flickers as the camera moves.
						// Keep the plate for a short grace window after last seen onscreen.
						if (p.IsOnScreen && !p.IsOccluded)
							namePlateLastVisible[p.Handle] = now;
						else
						{
							// Example: last seen at 10000 and now 10400: 400 <= 500, so the plate
							// still draws; at 10600 it is skipped.
							int lastSeen;
							if (!namePlateLastVisible.TryGetValue(p.Handle, out lastSeen) ||
								now - lastSeen > NamePlateGraceMs)
								continue;
						}

						// The head bone gives the anchor point when it is available.
						Vector3 headCoord = p.GetBoneCoord(BoneID.HEAD);
						// A zero bone position is taken as missing, and a point 0.8 above the
						// ped's position is used instead.
						if (headCoord == Vector3.Zero)
							headCoord = p.Position + new Vector3(0f, 0f, 0.8f);

						// The plate sits 0.35 above the head point; a result equal to PointF.Empty
						// is treated as off screen and skipped.
						PointF screen = Screen.WorldToScreen(headCoord + new Vector3(0f, 0f, 0.35f), false);
						if (screen == PointF.Empty)
							continue;

						// Full opacity up to 3 units away, fading to zero at 6. Example: at 4.5
						// units alpha = 1 - 1.5 / 3 = 0.5, so alphaByte = 115.
						float alpha = 1f;
						if (dist > NamePlateFullDistance)
							alpha = 1f - ((dist - NamePlateFullDistance) / (NamePlateMaxDistance - NamePlateFullDistance));
						// 230 is the alpha at full opacity, the same level as the toast.
						int alphaByte = (int)(230f * alpha);
						// At exactly 6 units alpha is 0, so the plate is skipped rather than drawn
						// invisibly.
						if (alphaByte <= 0)
							continue;

						if (namePlateText == null)
						{
							namePlateText = new TextElement(
								"",
								PointF.Empty,
								NamePlateScale,
								Color.White,
								Alignment.Center,
								false,
								true
							);
						}

						namePlateText.Caption = viewer;
						// Centred by hand with the estimated width. Example: "abc" at 0.32 is 3 *
						// 34 * 0.32 = 32.64 wide, so x = screen.X - 16.32.
						namePlateText.Position = new PointF(
							screen.X - EstimateTextWidth(viewer, NamePlateScale) / 2f,
							screen.Y);
						namePlateText.Color = Color.FromArgb(alphaByte, 255, 255, 255);
						// Each plate is drawn three times, like each banner line.
						for (int i = 0; i < 3; i++)
							namePlateText.Draw();
					}
					catch { }
				}
				// Priming runs only after the loop was reached, not when the early returns above
				// fire.
				PrimeTextPoolSlice(TextPoolPrimeSliceSize);
			}
			catch { }
		}

		/// <summary>
		/// Raised only while a mission is active, the client is connected, and the setting is on.
		/// </summary>
		private void UpdateMissionRestrictedBanner()
		{
			// The setting is part of the raw condition, so turning it off clears the flag after
			// the sticky window.
			bool raw = CrowdControl.CrowdControlSettings.ShowMissionRestrictedBanner &&
				ismission && client != null && client.IsConnected;
			// Keeps the banner 750 ms after a mission ends or the client disconnects.
			showMissionRestrictedBanner = StickyVisible(raw, ref missionRestrictedBannerStickyUntil);
		}

		/// <summary>
		/// Tells CC whether a mission-gated effect is currently available.
		/// </summary>
		private static void SendMissionEffectAvailability(string code, CrowdControl.CrowdStatus.Status status)
		{
			// Request id 0, since these statuses answer no request.
			new CrowdControl.CrowdStatus(0, code, status).TrySend(CrowdControl.ControlClient.Socket);
		}

		/// <summary>
		/// When hiding is turned off in settings, gated codes are always reported as available.
		/// Without force, a status is sent only for codes whose value changed.
		/// </summary>
		private void UpdateMissionEffectAvailability(bool force = false)
		{
			// Nothing is sent while disconnected, and lastMissionEffectAvailable is not updated
			// either.
			if (CrowdControl.ControlClient.Socket == null || client == null || !client.IsConnected)
				return;

			// Computed from the cached mission flag, so it matches what RequestCycle's gate uses.
			bool available = !ismission;

			foreach (string code in MissionGatedEffects)
			{
				// With hiding off, every gated code reports available even during a mission;
				// RequestCycle still sends retries for them while ismission is true.
				bool effectiveAvailable = CrowdControl.CrowdControlSettings.HideMissionGatedEffectsDuringMission
					? available
					: true;
				CrowdControl.CrowdStatus.Status statusType = effectiveAvailable
					? CrowdControl.CrowdStatus.Status.STATUS_AVAILABLE
					: CrowdControl.CrowdStatus.Status.STATUS_UNAVAILABLE;

				bool prev;
				// Example: without force, a code last sent as available when a mission starts
				// becomes false and is sent; a code already sent as unavailable is skipped.
				if (force || !lastMissionEffectAvailable.TryGetValue(code, out prev) || prev != effectiveAvailable)
				{
					lastMissionEffectAvailable[code] = effectiveAvailable;
					SendMissionEffectAvailability(code, statusType);
				}
			}

			// Only forced updates are logged.
			if (force)
			{
				CrowdControl.ControlClient.Log(
					"Mission effect availability updated: mission=" + ismission +
					" hideDuringMission=" + CrowdControl.CrowdControlSettings.HideMissionGatedEffectsDuringMission +
					" available=" + available);
			}
		}

		/// <summary>
		/// Example: ("On mount", true) gives "On mount: TRUE".
		/// </summary>
		private static string FormatDebugBool(string label, bool value)
		{
			return label + ": " + (value ? "TRUE" : "FALSE");
		}

		/// <summary>
		/// Lines are split across two columns, with the left one taking the extra line. Example: 25
		/// lines gives 13 on the left and 12 on the right.
		/// </summary>
		private void EnsureStateDebugLines(int lineCount)
		{
			// Rebuilt when the count changes in either direction, unlike the banner array, which
			// only grows.
			if (stateDebugLines != null && stateDebugLines.Length == lineCount)
				return;

			// (lineCount + 1) / 2 rounds up, so the left column holds the extra line when the
			// count is odd.
			int colSplit = (lineCount + 1) / 2;
			stateDebugLines = new TextElement[lineCount];
			for (int i = 0; i < lineCount; i++)
			{
				bool inLeft = i < colSplit;
				// Example: with 25 lines, index 13 is row 0 of the right column, drawn at x 520, y
				// 56.
				int row = inLeft ? i : i - colSplit;
				stateDebugLines[i] = new TextElement(
					"",
					new PointF(inLeft ? 16f : 520f, 56f + row * 16f),
					0.28f,
					Color.FromArgb(240, 200, 255, 200),
					Alignment.Left,
					true,
					true
				);
			}
		}

		/// <summary>
		/// Returns an empty header when the effective state is "ready". The QueryGameState line is
		/// added only when it differs from the effective state.
		/// </summary>
		private static string[] BuildReportingStateHeader(string queryState)
		{
			// Reads the cache's effective state, not the queried one.
			string effective = CrowdControl.GameStateCache.GetEffectiveState();
			if (effective == "ready")
				return new string[0];

			string reason = GetGameStateBlockReason();
			// The QueryGameState line appears only when the cache and the live query disagree.
			bool mismatch = effective != queryState;
			if (mismatch)
			{
				return new[]
				{
					">>> CC REPORTING: " + effective + " <<<",
					">>> Reason: " + reason + " <<<",
					">>> QueryGameState: " + queryState + " <<<",
					"---"
				};
			}

			return new[]
			{
				">>> CC REPORTING: " + effective + " <<<",
				">>> Reason: " + reason + " <<<",
				"---"
			};
		}

		private static string[] BuildStateDebugLines(
			string queryState,
			GameStateDebugSnapshot snapshot,
			bool connected)
		{
			string effective = CrowdControl.GameStateCache.GetEffectiveState();
			// Empty when the effective state is ready, in which case the body is returned on its
			// own.
			string[] header = BuildReportingStateHeader(queryState);

			string[] body = new[]
			{
				"=== Crowd Control DEBUG v" + ModVersion + " ===",
				"Connected: " + (connected ? "YES" : "NO"),
				"QueryGameState: " + queryState,
				"CC Effective: " + effective + (effective != queryState ? "  << MISMATCH" : ""),
				"Last sent to CC: " + (lastGameState ?? "(none)"),
				"CC sync: every 0.5s + on change",
				"Tick stale: " + (CrowdControl.GameStateCache.IsTickStaleForPause ? "TRUE" : "FALSE") +
					"  msSinceTick: " + CrowdControl.GameStateCache.MillisecondsSinceLastTick,
				"---",
				FormatDebugBool("Game.IsPaused", snapshot.Paused),
				FormatDebugBool("Game.IsLoading", snapshot.Loading),
				FormatDebugBool("Cutscene active", snapshot.Cutscene),
				FormatDebugBool("IS_PLAYER_CONTROL_ON", snapshot.ControlOn),
				FormatDebugBool("In mission", snapshot.InMission),
				FormatDebugBool("Player dead", snapshot.PlayerDead),
				FormatDebugBool("Player arrested", snapshot.Arrested),
				FormatDebugBool("On mount", snapshot.OnMount),
				FormatDebugBool("In vehicle", snapshot.InVehicle),
				"---",
				"Banners: " + (bannersHidden ? "HIDDEN (F8)" : "shown") +
					" lines=" + bannerLines.Count +
					" cutscene=" + (showUnavailableBanner ? "Y" : "N") + "/" +
					(CrowdControl.CrowdControlSettings.ShowCutsceneBanner ? "on" : "OFF") +
					" mission=" + (showMissionRestrictedBanner ? "Y" : "N") + "/" +
					(CrowdControl.CrowdControlSettings.ShowMissionRestrictedBanner ? "on" : "OFF"),
				"Plates: " + (CrowdControl.CrowdControlSettings.ShowCrowdControlNamePlates ? "on" : "off") +
					"  textPoolPrime=" + CrowdControl.CrowdControlSettings.TextPoolPrimeIntervalMs + "ms"
			};

			// Header lines, when present, are copied in front of the body.
			if (header.Length == 0)
				return body;

			string[] lines = new string[header.Length + body.Length];
			Array.Copy(header, 0, lines, 0, header.Length);
			Array.Copy(body, 0, lines, header.Length, body.Length);
			return lines;
		}

		/// <summary>State debug overlay (F9 timed window, F10 pinned, or always on via settings).</summary>
		private void DrawStateDebugOverlay(string queryState, GameStateDebugSnapshot snapshot)
		{
			// The overlay shows while the F9 window is open, while pinned with F10, or always when
			// the setting is on.
			bool timedWindow = stateDebugOverlayUntilGameTime > 0 &&
				RDR2.Game.GameTime < stateDebugOverlayUntilGameTime;

			// Returns before building any lines when no trigger is active, so nothing is allocated
			// on normal ticks.
			if (!CrowdControl.CrowdControlSettings.ShowStateDebugOverlay && !timedWindow && !stateDebugOverlayPinned)
				return;

			// The line count varies with the header, so the elements are checked every draw.
			string[] lines = BuildStateDebugLines(queryState, snapshot, client != null && client.IsConnected);

			// Rebuilds the elements only when the line count changed since the last draw.
			EnsureStateDebugLines(lines.Length);
			for (int i = 0; i < lines.Length; i++)
			{
				stateDebugLines[i].Caption = lines[i];
				stateDebugLines[i].ScaledDraw();
			}
			// Priming runs after the overlay is drawn, as after the banners and plates.
			PrimeTextPoolSlice(TextPoolPrimeSliceSize);
		}

		// Codes for effects
		public static CrowdControl.CrowdResponse SendMSG(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            // Handler for the "test" code: shows the player's coordinates as a subtitle and always
            // succeeds.
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";

            Screen.PrintSubtitle(string.Format("X: {0} Y: {1} Z: {2}",
				RDR2.Game.Player.Character.Position.X,
				RDR2.Game.Player.Character.Position.Y,
				RDR2.Game.Player.Character.Position.Z
			));

            return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse Ragdoll(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";

            // While on a mount during a mission, the request is retried instead of ragdolling.
            Ped player = RDR2.Game.Player.Character;
            if(ismission && RDR2.Game.Player.Character.IsOnMount)
			{
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			}
            // The ragdoll uses 5000 for both timing arguments and an empty string as the last one.
            RDR2.Native.PED.SET_PED_TO_RAGDOLL(player.Handle, 5000, 5000, 0, false, false, "");

			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse GiveMoney(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Give the player 100 bucks!
			RDR2.Game.Player.Money += 10000;
            // The subtitle and the log line are written after the money change.
            Screen.PrintSubtitle("Giving Money");
            Log("Giving Money");
            // Always succeeds; no upper limit on the balance is checked.
            return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse GiveXMoney(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// A code with an underscore takes its amount from the text after the first underscore;
			// otherwise the request quantity is used. Either way it is multiplied by 100, so
			// "givexmoney_5" gives 500. A non-numeric suffix makes int.Parse throw, and
			// RequestCycle reports that as a failure.
			int xmoney = 0;
			// code is reused to hold the amount text after the split.
			string code = req.GetReqCode();
			if (code.Contains("_")) {
				code = code.Split('_')[1];
				xmoney = int.Parse(code) * 100;
			} else {
			    // Example: quantity 3 with a plain "givexmoney" code gives 300.
			    xmoney = req.GetEffectQuantity() * 100;
			}
			// A zero or negative amount is retried, not applied.
			if (xmoney <= 0)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// The amount is added only after the zero and negative check above.
			RDR2.Game.Player.Money += xmoney;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse TakeMoney(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Take money from player
			if (RDR2.Game.Player.Money >= 10000)
				RDR2.Game.Player.Money -= 10000;
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			// Succeeds only when 10000 could be taken; a smaller balance is left as it is and the
			// request retried.
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse TakeXMoney(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Same amount rule as GiveXMoney: the text after the first underscore, or the
			// quantity, times 100.
			int xmoney = 0;
			string code = req.GetReqCode();
			if (code.Contains("_")) {
				code = code.Split('_')[1];
				xmoney = int.Parse(code) * 100;
			} else {
			    xmoney = req.GetEffectQuantity() * 100;
			}
			// Retries when the amount exceeds the current money, so the balance never goes below
			// zero here.
			if (xmoney <= 0 || xmoney > RDR2.Game.Player.Money)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// Example: quantity 2 takes 200 when the balance is at least 200.
			RDR2.Game.Player.Money -= xmoney;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse HealPlayer(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Health effects wait while one-hit-KO or invincibility is running, since those timers
			// control health.
			if (GetTimed("ohko") != null || GetTimed("invin") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// A player already at full health is retried rather than given a no-op success.
			if (RDR2.Game.Player.Character.Health < RDR2.Game.Player.Character.MaxHealth)
			{
				// Restore 10% health
				int amount = RDR2.Game.Player.Character.Health;
				// Example: max 200 and health 150 gives 150 + 20 = 170; from 190 the sum 210 is
				// clamped to 200.
				amount += RDR2.Game.Player.Character.MaxHealth / 10;
				if (amount > RDR2.Game.Player.Character.MaxHealth)
					amount = RDR2.Game.Player.Character.MaxHealth;
				RDR2.Game.Player.Character.Health = amount;
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse EmptyHealthCore(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
			CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// The health core effects wait while the "infstam" timer runs.
			if (GetTimed("infstam") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// A core already at 0 is retried instead of being set again.
			if(RDR2.Native.Function.Call<int>(3923509113399057329ul, RDR2.Game.Player.Character.Handle, 0) == 0)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}

			// Index 0 with value 0, through the same native setter every core effect uses.
			RDR2.Native.Function.Call(14277975706614265568ul, RDR2.Game.Player.Character.Handle, 0, 0);

			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse FillHealthCore(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
			CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			if (GetTimed("infstam") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// Retried when the value read for index 0 is already 100.
			if(RDR2.Native.Function.Call<int>(3923509113399057329ul, RDR2.Game.Player.Character.Handle, 0) == 100)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}

			RDR2.Native.Function.Call(14277975706614265568ul, RDR2.Game.Player.Character.Handle, 0, 100);

			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse FillStamina(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
			CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			if (GetTimed("infstam") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// Give 100% stamina
			RDR2.Native.Function.Call(7446280667056284191ul, RDR2.Game.Player.Character.Handle, 100f);
			// No current value is checked, so outside "infstam" this always succeeds.
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse EmptyStamina(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
			CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			if (GetTimed("infstam") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// The core value is read before the stamina change and written back afterwards, so the
			// core ends where it started.
			int amount = RDR2.Native.Function.Call<int>(3923509113399057329ul, RDR2.Game.Player.Character.Handle, 1);
			// The stamina change sits between the read and the write-back of index 1.
			RDR2.Native.Function.Call(14111105107100199838ul, RDR2.Game.Player.Character.Handle, -100f);
			RDR2.Native.Function.Call(14277975706614265568ul, RDR2.Game.Player.Character.Handle, 1, amount);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse EmptyStaminaCore(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
			CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			if (GetTimed("infstam") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// Retried when the value read for index 1 is already 0.
			if(RDR2.Native.Function.Call<int>(3923509113399057329ul, RDR2.Game.Player.Character.Handle, 1) == 0)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}

			RDR2.Native.Function.Call(14277975706614265568ul, RDR2.Game.Player.Character.Handle, 1, 0);
	
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse FillStaminaCore(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
			CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			if (GetTimed("infstam") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// Retried when the value read for index 1 is already 100.
			if(RDR2.Native.Function.Call<int>(3923509113399057329ul, RDR2.Game.Player.Character.Handle, 1) == 100)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}

			RDR2.Native.Function.Call(14277975706614265568ul, RDR2.Game.Player.Character.Handle, 1, 100);

			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse FillDeadeye(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
			CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Deadeye fill and empty wait while the "infdead" timer runs.
			if (GetTimed("infdead") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);

			// The same native call with the same arguments as the "infdead" branch of RunTimed.
			RDR2.Native.Function.Call(5851401742824161889ul, RDR2.Game.Player.Handle, 100f, 0, 0, 1);
			
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse EmptyDeadeye(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
			CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			if (GetTimed("infdead") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// Same read, change and write-back pattern as EmptyStamina, using index 2.
			int amount = RDR2.Native.Function.Call<int>(3923509113399057329ul, RDR2.Game.Player.Character.Handle, 2);
			// The deadeye change sits between the read and the write-back of index 2.
			RDR2.Native.Function.Call(2306147477655537195ul, RDR2.Game.Player.Handle, 100f, 0);
			RDR2.Native.Function.Call(14277975706614265568ul, RDR2.Game.Player.Character.Handle, 2, amount);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse EmptyDeadeyeCore(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
			CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Like the health and stamina core effects, this waits while "infstam" runs.
			if (GetTimed("infstam") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			if(RDR2.Native.Function.Call<int>(3923509113399057329ul, RDR2.Game.Player.Character.Handle, 2) == 0)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}

			RDR2.Native.Function.Call(14277975706614265568ul, RDR2.Game.Player.Character.Handle, 2, 0);

			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse FillDeadeyeCore(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
			CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			if (GetTimed("infstam") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// Retried when the value read for index 2 is already 100.
			if(RDR2.Native.Function.Call<int>(3923509113399057329ul, RDR2.Game.Player.Character.Handle, 2) == 100)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}

			RDR2.Native.Function.Call(14277975706614265568ul, RDR2.Game.Player.Character.Handle, 2, 100);

			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse DamagePlayer(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Deal a 10th of max damage if they have enough health
			if (GetTimed("ohko") != null || GetTimed("invin") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// Example: with max 200, health must be above 20. From 150 the player takes 20 damage
			// and ends at 130.
			if (RDR2.Game.Player.Character.Health > RDR2.Game.Player.Character.MaxHealth / 10)
			{
				int amount = RDR2.Game.Player.Character.Health;
				amount -= RDR2.Game.Player.Character.MaxHealth / 10;
				if (amount < 1)
					amount = 1;
				// ApplyDamage receives Health - amount, which is MaxHealth / 10.
				RDR2.Game.Player.Character.ApplyDamage(RDR2.Game.Player.Character.Health - amount);
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse FullHealPlayer(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Restore 100% health!
			if (GetTimed("ohko") != null || GetTimed("invin") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// Retried when health is already at the maximum.
			if (RDR2.Game.Player.Character.Health < RDR2.Game.Player.Character.MaxHealth)
			{
				RDR2.Game.Player.Character.Health = RDR2.Game.Player.Character.MaxHealth;
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse KillPlayer(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// KILLLLL!
			if (GetTimed("ohko") != null || GetTimed("invin") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// A flat 500 damage through ApplyDamage, not a direct write to Health.
			RDR2.Game.Player.Character.ApplyDamage(500);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		/// <summary>
		/// Upward nudge for the player, or the player's vehicle when in one.
		/// </summary>
		public static CrowdControl.CrowdResponse LaunchPlayer(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Launches wait while "freeze" pins the player in place.
			if (GetTimed("freeze") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// A vehicle is pushed instead of the player when the player is in one. Both are
			// retried while already rising faster than 5 on Z.
			if (RDR2.Game.Player.Character.CurrentVehicle != null)
			{
				if (RDR2.Game.Player.Character.CurrentVehicle.Velocity.Z <= 5f)
					RDR2.Game.Player.Character.CurrentVehicle.ApplyForce(new Vector3(0.0f, 0.0f, 35.0f));
				else
					status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			else if (RDR2.Game.Player.Character.Velocity.Z <= 5f)
			{
				// The force is 35 upward with no sideways part.
				RDR2.Game.Player.Character.ApplyForce(new Vector3(0.0f, 0.0f, 35.0f));
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse MegaLaunchPlayer(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			if (GetTimed("freeze") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// Same rules as LaunchPlayer, with an upward force of 100 instead of 35.
			if (RDR2.Game.Player.Character.CurrentVehicle != null)
			{
				if (RDR2.Game.Player.Character.CurrentVehicle.Velocity.Z <= 5f)
					RDR2.Game.Player.Character.CurrentVehicle.ApplyForce(new Vector3(0.0f, 0.0f, 100.0f));
				else
					status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			else if (RDR2.Game.Player.Character.Velocity.Z <= 5f)
			{
				RDR2.Game.Player.Character.ApplyForce(new Vector3(0.0f, 0.0f, 100.0f));
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse ExplodePlayer(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// KAH-BOOM!
			World.AddExplosion(RDR2.Game.Player.Character.Position, 0, 5f, 5f);
			// The explosion is centred on the player's own position.
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse Explode(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// KAH-BOOM!
			World.AddExplosion(RDR2.Game.Player.Character.Position + RDR2.Game.Player.Character.ForwardVector.Normalized * 15.0f, 0, 5f, 5f);
			// The point is 15 units ahead along the normalized forward vector, so the player is
			// not at the centre.
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse SpawnNPC(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Spawn an NPC near the player
			if(CheckSpawnPed(1))
			{
				// 3 units ahead of the player; no heading is passed, so TryCreateTownPed uses 0.
				Ped spawn = TryCreateTownPed(
					RDR2.Game.Player.Character.Position + RDR2.Game.Player.Character.ForwardVector * 3f);
				if (spawn == null)
				{
					status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
					return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
				}
				spawn.Task.WanderAround();
				// AddSpawn stores the viewer name for the plate; at 48 tracked peds it first
				// deletes the oldest.
				AddSpawn(spawn, req.GetReqViewer());
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse SpawnCrowd(CrowdControl.ControlClient client,CrowdControl.CrowdRequest req)
		{
			CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Spawn 8 NPCs
			if(CheckSpawnPed(8))
			{
				int spawned = 0;
				// Each of the 8 attempts is independent; a failed creation is skipped without
				// retrying.
				for(int i = 0; i < 8; i++)
				{
					// Each ped gets its own Around(3f) point near the player.
					Ped spawn = TryCreateTownPed(RDR2.Game.Player.Character.Position.Around(3f));
					if (spawn == null)
						continue;
					spawn.Task.WanderAround();
					// Each ped carries the same viewer name.
					AddSpawn(spawn, req.GetReqViewer());
					spawned++;
				}
				// Succeeds if at least one of the 8 spawns worked.
				if (spawned == 0)
					status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse Ambush(CrowdControl.ControlClient client,CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Spawn 8 NPCs that attack the player
			if(CheckSpawnPed(8))
			{
				int spawned = 0;
				for(int i = 0; i < 8; i++)
				{
					Ped spawn = TryCreateTownPed(RDR2.Game.Player.Character.Position.Around(3f));
					if (spawn == null)
						continue;
					// SetupCombatPed puts the ped in fightGroup and sets it to fight the player
					// before it is tracked.
					SetupCombatPed(spawn);
					AddSpawn(spawn, req.GetReqViewer());
					spawned++;
				}
				if (spawned == 0)
					status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse FightNPC(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            // Status starts as retry and only becomes success once a ped is affected.
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				// Scans every ped in the world in the order GetAllPeds returns and takes the first
				// human, not dead, within 15 units and not already in fightGroup.
				Ped[] peds = World.GetAllPeds();
				if (peds != null)
				{
					foreach (Ped p in peds)
					{
						if (IsValidNearbyPed(p) && IsWithinRange(p, 15f) && p.RelationshipGroup != fightGroup)
						{
							SetupCombatPed(p);
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							break;
						}
					}
				}
			} catch (System.Exception e) {
				// The exception is logged and the request retried.
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse FightNPCs(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				Ped[] peds = World.GetAllPeds();
				int processed = 0;
				if (peds != null)
				{
					foreach (Ped p in peds)
					{
						// Every matching ped within 25 units is sent to fight, not just the first.
						if (IsValidNearbyPed(p) && IsWithinRange(p, 25f) && p.RelationshipGroup != fightGroup)
						{
							SetupCombatPed(p);
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							processed++;
							// May wait between batches. This runs inside the effect call, so the
							// tick pauses during the wait.
							BatchDelay(processed, peds.Length);
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse LaunchNPC(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				Ped[] peds = World.GetAllPeds();
				if (peds != null)
				{
					foreach (Ped p in peds)
					{
						// IsLaunchablePed also skips peds already rising at 4 or more and peds in
						// a vehicle or on a mount.
						if (IsLaunchablePed(p, 20f))
						{
							// An upward force of 40 on the first match, after which the loop
							// stops.
							p.ApplyForce(new Vector3(0.0f, 0.0f, 40.0f));
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							break;
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse LaunchNPCs(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				Ped[] peds = World.GetAllPeds();
				int processed = 0;
				if (peds != null)
				{
					foreach (Ped p in peds)
					{
						if (IsLaunchablePed(p, 25f))
						{
							p.ApplyForce(new Vector3(0.0f, 0.0f, 40.0f));
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							processed++;
							// May wait between batches, as described at BatchDelay.
							BatchDelay(processed, peds.Length);
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse KillNPC(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				Ped[] peds = RDR2.World.GetAllPeds();
				// The mounted-in-mission retry comes after GetAllPeds but before any ped is
				// touched.
				if(ismission && RDR2.Game.Player.Character.IsOnMount)
				{
					return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
				}
				if (peds != null)
				{
					foreach (Ped p in peds)
					{
						// Only living human peds within 25 units; the player ped is excluded by
						// IsValidNearbyPed.
						if (IsValidNearbyPed(p) && IsWithinRange(p, 25f))
						{
							// KILL!
							p.ApplyDamage(500);
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							break;
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse KillHorse(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				// requireHuman false lets animals pass IsValidNearbyPed; IsHorsePed then keeps
				// only horse models.
				Ped[] peds = World.GetAllPeds();
				if(ismission && RDR2.Game.Player.Character.IsOnMount)
				{
					return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
				}
				if (peds != null)
				{
					foreach (Ped p in peds)
					{
						// Horse effects skip the player's current mount, last mount and last
						// dead-eye mount.
						if (IsValidNearbyPed(p, false, false) && IsWithinRange(p, 25f) && IsHorsePed(p) && !IsPlayersHorse(p))
						{
							// KILL!
							p.ApplyDamage(500);
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							break;
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse KillHorses(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				Ped[] peds = World.GetAllPeds();
				int processed = 0;
				// Same mission and mount retry as KillHorse.
				if(ismission && RDR2.Game.Player.Character.IsOnMount)
				{
					return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
				}
				if (peds != null)
				{
					foreach (Ped p in peds)
					{
						if (IsValidNearbyPed(p, false, false) && IsWithinRange(p, 25f) && IsHorsePed(p) && !IsPlayersHorse(p))
						{
							// KILL!
							p.ApplyDamage(500);
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							processed++;
							BatchDelay(processed, peds.Length);
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse LaunchHorse(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				Ped[] peds = World.GetAllPeds();
				if (peds != null)
				{
					foreach (Ped p in peds)
					{
						// A horse gets an upward force of 50, people get 40.
						if (IsValidNearbyPed(p, false, false) && IsWithinRange(p, 20f) && IsHorsePed(p) && !IsPlayersHorse(p))
						{
							// LAUNCH!
							p.ApplyForce(new Vector3(0f,0f,50f));
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							break;
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse LaunchHorses(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				Ped[] peds = World.GetAllPeds();
				int processed = 0;
				if (peds != null)
				{
					foreach (Ped p in peds)
					{
						// A 35-unit radius, wider than the 25 used by the other horse group
						// effects.
						if (IsValidNearbyPed(p, false, false) && IsWithinRange(p, 35f) && IsHorsePed(p) && !IsPlayersHorse(p))
						{
							// LAUNCH!
							p.ApplyForce(new Vector3(0f,0f,50f));
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							processed++;
							BatchDelay(processed, peds.Length);
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse KillNPCs(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				Ped[] peds = RDR2.World.GetAllPeds();
				int processed = 0;
				if(ismission && RDR2.Game.Player.Character.IsOnMount)
				{
					return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
				}
				if (peds != null)
				{
					foreach (Ped p in peds)
					{
						// Every matching ped within 25 units takes 500 damage, with batch waits
						// between groups.
						if (IsValidNearbyPed(p) && IsWithinRange(p, 25f))
						{
							// KILL!
							p.ApplyDamage(500);
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							processed++;
							BatchDelay(processed, peds.Length);
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse ReviveHorses(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				Ped[] peds = World.GetAllPeds();
				int processed = 0;
				if (peds != null)
				{
					foreach (Ped p in peds)
					{
						// allowDead is passed because only dead horses are revived.
						if (IsValidNearbyPed(p, true, false) && p.IsDead && IsWithinRange(p, 25f) && IsHorsePed(p, true) && !IsPlayersHorse(p))
						{
							// The same native call ReviveNPCs makes, passing the dead horse's
							// handle.
							RDR2.Native.Function.Call(10199190270953494990ul, p.Handle);
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							processed++;
							BatchDelay(processed, peds.Length);
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse ReviveNPCs(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				Ped[] peds = World.GetAllPeds();
				if (peds != null)
				{
					foreach (Ped p in peds)
					{
						// allowDead and requireHuman both true: only dead humans within 25 units.
						// Unlike the other group effects there is no BatchDelay between peds.
						if (IsValidNearbyPed(p, true, true) && p.IsDead && IsWithinRange(p, 25f))
						{
							RDR2.Native.Function.Call(10199190270953494990ul, p.Handle);
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse GiveHatchet(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Give a hatchet
			if (!RDR2.Game.Player.Character.Weapons.HasWeapon(HatchetWeaponHash))
			{
				// The hatchet is given with 0 ammo.
				RDR2.Game.Player.Character.Weapons.Give(HatchetWeaponHash, 0);
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse GivePistol(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Give a pistol
			if (!RDR2.Game.Player.Character.Weapons.HasWeapon(PistolWeaponHash))
			{
				// Pistol, revolver, repeater and rifle come with 36 ammo, shotgun and sniper with
				// 24, dynamite with 2.
				RDR2.Game.Player.Character.Weapons.Give(PistolWeaponHash, 36);
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse GiveRevolver(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Give a revolver
			if (!RDR2.Game.Player.Character.Weapons.HasWeapon(RevolverWeaponHash))
			{
				RDR2.Game.Player.Character.Weapons.Give(RevolverWeaponHash, 36);
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse GiveRepeater(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Give a repeater
			if (!RDR2.Game.Player.Character.Weapons.HasWeapon(RepeaterWeaponHash))
			{
				RDR2.Game.Player.Character.Weapons.Give(RepeaterWeaponHash, 36);
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse GiveShotgun(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Give a shotgun
			if (!RDR2.Game.Player.Character.Weapons.HasWeapon(ShotgunWeaponHash))
			{
				RDR2.Game.Player.Character.Weapons.Give(ShotgunWeaponHash, 24);
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse GiveSniper(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Give a sniper
			if (!RDR2.Game.Player.Character.Weapons.HasWeapon(SniperWeaponHash))
			{
				RDR2.Game.Player.Character.Weapons.Give(SniperWeaponHash, 24);
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse GiveRifle(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Give a rifle
			if (!RDR2.Game.Player.Character.Weapons.HasWeapon(RifleWeaponHash))
			{
				RDR2.Game.Player.Character.Weapons.Give(RifleWeaponHash, 36);
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse GiveDynamite(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Give dynamite
			if (!RDR2.Game.Player.Character.Weapons.HasWeapon(DynamiteWeaponHash))
			{
				RDR2.Game.Player.Character.Weapons.Give(DynamiteWeaponHash, 2);
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse ChangeModel(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            // Returned on success, because the real success with time remaining is sent inside
            // this method and CrowdResponse.Send drops this status.
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS_ONESHOT;
			string message = "";

			uint[] gangpeds = new uint[] { 1944593012u, 1225208808u, 3728088421u, 1038525765u, 2587765243u, 3325503199u, 4172177293u, 1407031519u, 2070393450u, 3663302844u };
			uint[] strangerpeds = new uint[] { 2208091308u, 888681950u, 3646671741u, 1006076574u, 3988846378u, 4133413857u, 2876015545u, 2520045493u, 226182679u };
			uint[] animalpeds = new uint[] { 2402686849u, 730092646u, 1654513481u, 1462895032u, 2231784221u, 4244282910u, 1087552700u, 2615308499u, 3196525352u, 3753204865u, 846659001u };

			// Only one model change may be active, and none while the player is an animal.
			if(modelchange || isanimal)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// Also retried while a swap is pending, while the player is in a vehicle or on a
			// mount, or while any model_ timer still runs.
			if(targetmodel != null || RDR2.Game.Player.Character.CurrentVehicle != null || RDR2.Game.Player.Character.IsOnMount || GetTimedPrefix("model_") != null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			PedHash newmodel;
			// Switches on the raw req.code field; an unknown code reaches the default branch and
			// is retried.
			switch(req.code)
			{
				case "model_animal":
					// Draws again until the model differs from the current one. Each list has
					// several entries, so the loop ends.
					do
					{
						newmodel = (PedHash)animalpeds[rnd.Next(animalpeds.Length)];
					} while ((int)newmodel == RDR2.Game.Player.Character.Model.Hash);
					// targetanimal is set before the position check, so a retry from that check
					// leaves it set.
					targetanimal = true;
					Vector3 position = RDR2.Game.Player.Character.Position;
					// An animal swap first needs a true result from a native that receives the
					// player's position; a false result is retried.
					if(!RDR2.Native.Function.Call<bool>(17478814761893111218ul, position.X, position.Y, position.Z))
					{
						status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
						return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
					}

					break;
				case "model_gang":
					do
					{
						newmodel = (PedHash)gangpeds[rnd.Next(gangpeds.Length)];
					} while ((int)newmodel == RDR2.Game.Player.Character.Model.Hash);
					// A human model clears targetanimal, so the tick swap restores weapons if the
					// player was an animal.
					targetanimal = false;
					break;
				case "model_stranger":
					do
					{
						newmodel = (PedHash)strangerpeds[rnd.Next(strangerpeds.Length)];
					} while ((int)newmodel == RDR2.Game.Player.Character.Model.Hash);
					targetanimal = false;
					break;
				default:
					status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
					return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			Log("Model change: " + newmodel.ToString());
			// Read before the swap, so it is still the model the player wears now.
			Model currentmodel = RDR2.Game.Player.Character.Model;
			// Only a story model is saved as the model to return to, so a chained swap cannot
			// overwrite it with a borrowed model.
			if (currentmodel.Hash == PlayerThreeModelHash || currentmodel.Hash == PlayerZeroModelHash)
			{
				playermodel = currentmodel;
				// SavePlayerAttributes runs only with a story model, matching the restore in the
				// tick swap that happens only when a story model returns.
				SavePlayerAttributes();
			}
			// The new model hash is passed with true to the same native EndTimed calls for the
			// saved model.
			RDR2.Native.Function.Call(18025937035260787760ul, (uint)newmodel, true);
			// The tick swap applies this once the model reports loaded and the player is on foot.
			targetmodel = new Model(newmodel);
			// A 60-second timed entry ends the swap. EndTimed switches back to playermodel.
			var t = StartTimed(req, 60000);
			if (t == null)
            {
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// dur * 1000 / FPS turns frames back into milliseconds. Example: 3600 frames at 60 FPS
			// gives 60000.
			new CrowdControl.CrowdResponse(req.id, CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message, (int)((t.dur * 1000) / RDR2.Game.FPS));
		}

		public static CrowdControl.CrowdResponse TakeWeapon(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Retried as an animal, with no current weapon or while unarmed.
			if(!isanimal)
			{
				// Trigger weapon removal
				if(RDR2.Game.Player.Character.Weapons.Current != null && (int)RDR2.Game.Player.Character.Weapons.Current.Hash != UnarmedWeaponHash)
				{
					// Removes the weapon currently in hand; other weapons are kept.
					RDR2.Game.Player.Character.Weapons.Remove(RDR2.Game.Player.Character.Weapons.Current);
				}
				else
					status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;

			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse GiveAmmo(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			int ammo = 0;
			if(!isanimal)
			{
				// Trigger ammo add if player has a weapon equipped
				if(RDR2.Game.Player.Character.Weapons.Current != null && (int)RDR2.Game.Player.Character.Weapons.Current.Hash != UnarmedWeaponHash)
				{
					// Per-type caps; any ammo type not listed is retried.
					switch(RDR2.Game.Player.Character.Weapons.Current.CurrentAmmoType)
					{
						case eAmmoType.AmmoPistol:
						case eAmmoType.AmmoPistolNew:
						case eAmmoType.AmmoRepeater:
							ammo = 100;
							break;
						case eAmmoType.AmmoRevolver:
						case eAmmoType.AmmoRevolver_Cursed:
							ammo = 200;
							break;
						case eAmmoType.AmmoRifle:
							ammo = 60;
							break;
						case eAmmoType.Ammo303:
							ammo = 8;
							break;
						default:
							status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
							return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
					}
					// If the player already has max ammo, abort
					if (RDR2.Game.Player.Character.Weapons.Current.Ammo >= ammo)
					{
						status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
						return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
					}
					// Adds a tenth of the cap, at least 1, and clamps to the cap. Example: a
					// revolver cap of 200 at 150 ammo becomes 170.
					int toadd = ammo / 10;
					if (toadd < 1)
						toadd = 1;
					toadd +=  RDR2.Game.Player.Character.Weapons.Current.Ammo;
					if (toadd > ammo)
						toadd = ammo;
					// The new count is written to the current weapon's Ammo.
					RDR2.Game.Player.Character.Weapons.Current.Ammo = toadd;
				}
				else
					status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse TakeAmmo(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			int ammo = 0;
			if(!isanimal)
			{
				// Trigger ammo removal if player has a weapon equipped
				if(RDR2.Game.Player.Character.Weapons.Current != null && (int)RDR2.Game.Player.Character.Weapons.Current.Hash != UnarmedWeaponHash && RDR2.Game.Player.Character.Weapons.Current.Ammo > 0)
				{
					switch(RDR2.Game.Player.Character.Weapons.Current.CurrentAmmoType)
					{
						case eAmmoType.AmmoPistol:
						case eAmmoType.AmmoPistolNew:
						case eAmmoType.AmmoRepeater:
							ammo = 100;
							break;
						case eAmmoType.AmmoRevolver:
						case eAmmoType.AmmoRevolver_Cursed:
							ammo = 200;
							break;
						case eAmmoType.AmmoRifle:
							ammo = 60;
							break;
						case eAmmoType.Ammo303:
							ammo = 8;
							break;
						default:
							status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
							return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
					}
					// Removes a tenth of this type's cap, at least 1.
					int toremove = ammo / 10;
					if (toremove < 1)
						toremove = 1;
					// Example: a rifle cap of 60 removes 6; Ammo303 with cap 8 gives 0, raised to
					// 1.
					RDR2.Native.Function.Call(13173007138390550393ul, RDR2.Game.Player.Character.Handle, (uint)RDR2.Game.Player.Character.Weapons.Current.CurrentAmmoType, toremove, 2691916518u);
				}
				else
					status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse FillAmmo(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			int ammo = 0;
			if(!isanimal)
			{
				// Trigger weapon fill
				if(RDR2.Game.Player.Character.Weapons.Current != null && (int)RDR2.Game.Player.Character.Weapons.Current.Hash != UnarmedWeaponHash)
				{
					// Same caps as GiveAmmo; unknown types are retried.
					switch(RDR2.Game.Player.Character.Weapons.Current.CurrentAmmoType)
					{
						case eAmmoType.AmmoPistol:
						case eAmmoType.AmmoPistolNew:
						case eAmmoType.AmmoRepeater:
							ammo = 100;
							break;
						case eAmmoType.AmmoRevolver:
						case eAmmoType.AmmoRevolver_Cursed:
							ammo = 200;
							break;
						case eAmmoType.AmmoRifle:
							ammo = 60;
							break;
						case eAmmoType.Ammo303:
							ammo = 8;
							break;
						default:
							status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
							return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
					}
					// If the player already has max ammo, abort
					if (RDR2.Game.Player.Character.Weapons.Current.Ammo >= ammo)
					{
						status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
						return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
					}

					// Sets ammo straight to the cap for the ammo type.
					RDR2.Game.Player.Character.Weapons.Current.Ammo = ammo;
				}
				else
					status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse EmptyAmmo(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			if(!isanimal)
			{
				// Trigger ammo removal if player has a weapon equipped
				if(RDR2.Game.Player.Character.Weapons.Current != null && (int)RDR2.Game.Player.Character.Weapons.Current.Hash != UnarmedWeaponHash && RDR2.Game.Player.Character.Weapons.Current.Ammo > 0)
				{
					// Listed types fall through to break; any other type is retried.
					switch(RDR2.Game.Player.Character.Weapons.Current.CurrentAmmoType)
					{
						case eAmmoType.AmmoPistol:
						case eAmmoType.AmmoPistolNew:
						case eAmmoType.AmmoRepeater:
						case eAmmoType.AmmoRevolver:
						case eAmmoType.AmmoRevolver_Cursed:
						case eAmmoType.AmmoRifle:
						case eAmmoType.Ammo303:
							break;
						default:
							status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
							return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
					}
					// Removes exactly the current ammo count for this type.
					RDR2.Native.Function.Call(13173007138390550393ul, RDR2.Game.Player.Character.Handle, (uint)RDR2.Game.Player.Character.Weapons.Current.CurrentAmmoType, RDR2.Game.Player.Character.Weapons.Current.Ammo, 2691916518u);
				}
				else
					status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse WantedUp(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// The native receives 5000 each time; no current value is read.
			RDR2.Native.Function.Call(1025658450211682629ul, RDR2.Game.Player.Handle, 5000);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse WantedDown(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Reads the current value and writes it back 5000 lower; no lower bound is applied in
			// this method.
			int currentValue = RDR2.Native.Function.Call<int>(6066641905145948182ul, RDR2.Game.Player.Handle);
			RDR2.Native.Function.Call(665016653387336985ul, RDR2.Game.Player.Handle, currentValue - 5000);

			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse BailCar(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Needs a current vehicle, IsInVehicle and not getting in; otherwise retried.
			if (RDR2.Game.Player.Character.CurrentVehicle != null && RDR2.Game.Player.Character.IsInVehicle && !RDR2.Game.Player.Character.IsGettingIntoAVehicle)
				RDR2.Game.Player.Character.Task.LeaveVehicle(RDR2.Game.Player.Character.CurrentVehicle, eEnterExitVehicleFlags.JumpOut);
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse BailHorse(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Retried unless the player is mounted.
			if (RDR2.Game.Player.Character.CurrentMount != null && RDR2.Game.Player.Character.IsOnMount)
				RDR2.Game.Player.Character.Task.DismountAnimal(eEnterExitVehicleFlags.None);
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			// Retried when the player is not mounted.
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse Agitate(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Agitates the current mount; retried when the player has none.
			if (RDR2.Game.Player.Character.CurrentMount != null && RDR2.Game.Player.Character.IsOnMount)
				RDR2.Native.PED._HORSE_AGITATE(RDR2.Game.Player.Character.CurrentMount.Handle, false);
			else
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		/// <summary>
		/// Field order and sizes are passed to the native as raw memory, so the layout must not
		/// change.
		/// </summary>
		public struct ScriptedSpeechParams
		{
			/// <summary>
			/// Raw pointers to UTF-16 strings, since a C# char is 2 bytes.
			/// </summary>
			public unsafe char *speechName;
			public unsafe char *voiceName;
			/// <summary>
			/// On a 64-bit process every field here is 8 bytes wide, 64 bytes in all.
			/// </summary>
			public long variation;
			public ulong speechParamHash;
			public ulong listenerPed;
			public long syncOverNetwork;
			public long v7;
			public long v8;
		}

		public static unsafe CrowdControl.CrowdResponse PlayVoice(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
			CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			
			// Shows the pointer and int sizes as a subtitle.
			Screen.PrintSubtitle(string.Format("{0} {1}", sizeof(char*), sizeof(int)));
			// A local struct; only its address is passed to the native.
			ScriptedSpeechParams parms;
			parms.variation = 1;
			// variation, speechParamHash and the remaining fields are fixed values.
			parms.speechParamHash = 0x3C9205C1;
			parms.listenerPed = 0;
			parms.syncOverNetwork = 1;
			parms.v7 = 1;
			parms.v8 = 1;

			// Both strings are pinned only inside these blocks, so the native call must stay
			// within them.
			fixed(char* speechNamePtr = "ALERT_POSSIBLE_SUSPECT_MALE_01")
			{
				parms.speechName = speechNamePtr;
				fixed(char* voice = "0405_U_M_M_RhdSheriff_01")
				{
					parms.voiceName = voice;
					// The struct's address is cast to int* for the call.
					RDR2.Native.Function.Call(10233584479118828642ul, RDR2.Game.Player.Character.Handle, (int*)&parms);
				}
			}

			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse SpawnCar(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Spawn a vehicle near the player
			if(!CheckSpawnVehicle(1))
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// One of these 15 vehicle models is picked at random.
			uint[] cars = new uint[] { 3015988546u, 3194579596u, 2433126343u, 3470709364u,
									   2241085408u, 2947683355u, 3724275886u, 1596452133u,
									   1761016051u, 4158133943u, 2586870135u, 2109471093u,
									   1745694728u, 4011804713u, 2428834674u };
			// The vehicle faces 90 degrees off the player's heading, 3 units ahead.
			Vehicle spawn = TryCreateVehicle(
				(VehicleHash)cars[rnd.Next(cars.Length)],
				RDR2.Game.Player.Character.Position + RDR2.Game.Player.Character.ForwardVector * 3f,
				RDR2.Game.Player.Character.Heading + 90f);
			if (spawn == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// Placed on the ground after creation.
			spawn.PlaceOnGround();
			// Vehicles get no viewer name; the vehicle AddSpawn keeps no labels.
			AddSpawn(spawn);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse SpawnBalloon(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Spawn a balloon near the player
			if(!CheckSpawnVehicle(1))
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// 4 units ahead, one more than cars.
			Vehicle spawn = TryCreateVehicle(
				(VehicleHash)HotAirBalloonModelHash,
				RDR2.Game.Player.Character.Position + RDR2.Game.Player.Character.ForwardVector * 4f,
				RDR2.Game.Player.Character.Heading + 90f);
			if (spawn == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			spawn.PlaceOnGround();
			AddSpawn(spawn);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse SpawnTrain(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Spawn a train near the player
			if(!CheckSpawnVehicle(1))
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// Same creation as the balloon, with the train model.
			Vehicle spawn = TryCreateVehicle(
				(VehicleHash)TrainModelHash,
				RDR2.Game.Player.Character.Position + RDR2.Game.Player.Character.ForwardVector * 4f,
				RDR2.Game.Player.Character.Heading + 90f);
			if (spawn == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			spawn.PlaceOnGround();
			AddSpawn(spawn);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse SpawnHorse(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Spawn a horse near the player
			if(!CheckSpawnPed(1))
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}

			uint[] horses = new uint[] {
				2331569696u, 3844913586u, 1792770814u, 2615308499u, 3044868499u, 3976688506u, 1883159941u, 55096099u,
				3836569440u, 3850356320u, 705691988u, 746627200u, 3266891371u, 2130094044u, 3265689970u, 604357666u,
				3154316677u, 2740139642u, 2295768478u, 84224102u, 1496579364u, 2771210176u, 3891496972u, 1576849913u,
				3369743360u, 2747528390u, 2268702249u, 3659727738u, 3708068671u, 937246805u, 3675834923u, 2853822945u,
				3611375277u, 1544366970u, 337109765u, 2577292751u, 549900435u, 2574715445u, 766293155u, 1825358734u,
				1138427579u, 2147082926u, 506887890u, 687445866u, 861505058u, 1593035738u, 2938541550u, 2534283137u,
				3746952678u, 1800725969u, 2903819373u, 3648506912u, 3113805827u, 2652482150u, 2808262365u, 1139858530u,
				3241327312u, 3353233433u, 3210570132u, 3719207658u, 2576867136u, 979093383u, 1760888205u, 291878635u,
				3475269784u, 1705182311u, 2398128611u, 4216693514u, 2231677610u, 4047701352u, 2778747694u, 3029936376u,
				2024948086u, 1696286663u, 2678679733u, 2413811478u, 3647946950u, 3339729584u, 2448647570u, 4167555044u,
				2952807993u, 3874368011u, 3140560508u, 2030804811u, 1230359523u, 3256530825u, 3231829565u, 96930969u,
				808655744u, 917402668u, 3380255174u, 3696050027u, 478986344u, 3114539687u, 43825738u, 2119038574u,
				2145697477u, 107013696u, 3033152690u, 1066034872u, 36009259u, 802784330u, 2601097096u, 2695284288u,
				1072019803u, 1074477367u, 4209077091u, 2627177651u, 1048964673u, 446670976u, 3567511317u, 2120708491u,
				2370561502u, 3768798163u, 1861665605u, 900144280u
			};
			// Created with World.CreatePed directly rather than TryCreateTownPed, so no random
			// outfit is applied and the existence check is done here.
			Ped spawn = RDR2.World.CreatePed(
				(PedHash)horses[rnd.Next(horses.Length)],
				RDR2.Game.Player.Character.Position + RDR2.Game.Player.Character.ForwardVector * 3f,
				RDR2.Game.Player.Character.Heading + 90f);
			if (spawn == null || !spawn.Exists())
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// The horse is labelled with the viewer name like the town peds.
			AddSpawn(spawn, req.GetReqViewer());
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse KillCar(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				// Blow up a vehicle that isn't too close to the player
				List<Vehicle> vehs = GetNearbyVehicles(25f);
				if (vehs != null)
				{
					foreach (Vehicle v in vehs)
					{
						// requireDriveable true: only drivable, not-dead vehicles other than the
						// player's.
						if (!IsValidNearbyVehicle(v, true)) continue;
						// Vehicles within 4 units of the player are skipped so the explosion does
						// not hit the player.
						if (v.Position.DistanceTo(RDR2.Game.Player.Character.Position) >= 4f)
						{
							// The first vehicle at least 4 units away explodes, then the loop
							// stops.
							World.AddExplosion(v.Position, 3, 0.5f, 0.5f);
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							break;
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse KillPlayerCar(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				Vehicle veh = RDR2.Game.Player.Character.CurrentVehicle;
				// Only a current vehicle that exists, is drivable and is not dead.
				if (veh != null && veh.Exists() && veh.IsDriveable && !veh.IsDead)
				{
					World.AddExplosion(veh.Position, 3, 0.5f, 0.5f);
					status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse KillCars(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				// Kill all vehicles that aren't too close to the player
				List<Vehicle> vehs = GetNearbyVehicles(50f);
				int processed = 0;
				if (vehs != null)
				{
					foreach (Vehicle v in vehs)
					{
						if (!IsValidNearbyVehicle(v, true)) continue;
						if (v.Position.DistanceTo(RDR2.Game.Player.Character.Position) >= 4f)
						{
							World.AddExplosion(v.Position, 3, 0.5f, 0.5f);
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							processed++;
							BatchDelay(processed, vehs.Count);
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse LaunchCar(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				List<Vehicle> vehs = GetNearbyVehicles(25f);
				if (vehs != null)
				{
					foreach (Vehicle v in vehs)
					{
						// IsLaunchableVehicle skips the player's vehicle and vehicles already
						// rising at 4 or more.
						if (IsLaunchableVehicle(v, 25f))
						{
							v.ApplyForce(new Vector3(0.0f, 0.0f, 20f));
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							break;
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse LaunchCars(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				List<Vehicle> vehs = GetNearbyVehicles(50f);
				int processed = 0;
				if (vehs != null)
				{
					foreach (Vehicle v in vehs)
					{
						// Every launchable vehicle within 50 units gets the same upward force of
						// 20.
						if (IsLaunchableVehicle(v, 50f))
						{
							v.ApplyForce(new Vector3(0.0f, 0.0f, 20f));
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							processed++;
							BatchDelay(processed, vehs.Count);
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse RepairCars(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				// Repair nearby vehicles other than the player's
				List<Vehicle> vehs = GetNearbyVehicles(50f);
				int processed = 0;
				if (vehs != null)
				{
					foreach (Vehicle v in vehs)
					{
						// No drivable requirement, so damaged vehicles count; the player's own
						// vehicle is excluded.
						if (IsValidNearbyVehicle(v))
						{
							v.Repair();
							status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
							processed++;
							BatchDelay(processed, vehs.Count);
						}
					}
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse RepairPlayerCar(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			string message = "";
			try {
				Vehicle veh = RDR2.Game.Player.Character.CurrentVehicle;
				// Succeeds for any existing current vehicle, damaged or not.
				if (veh != null && veh.Exists())
				{
					veh.Repair();
					status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
				}
			} catch (System.Exception e) {
				Log(e.ToString());
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
			}
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse Teleport(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Teleport the player to the specified area of the map
			if (RDR2.Game.InMission || RDR2.Game.IsMissionActive)
			{
				// Checked live here as well as by RequestCycle's cached mission gate.
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}

			// Starts with the player's ped; a vehicle replaces it, and a mount replaces either.
			Entity tele = RDR2.Game.Player.Character;
			// TELEPORT THE VEHICLE IF IN ONE
			if (RDR2.Game.Player.Character.IsInVehicle && RDR2.Game.Player.Character.CurrentVehicle != null)
				tele = RDR2.Game.Player.Character.CurrentVehicle;
			// TELEPORT THE MOUNT IF ON ONE
			if(RDR2.Game.Player.Character.IsOnMount && RDR2.Game.Player.Character.CurrentMount != null)
				tele = RDR2.Game.Player.Character.CurrentMount;

			switch (req.code)
			{
				case "tele_valentine":
					// Each code sets fixed world coordinates on the chosen entity.
					tele.Position = new Vector3(-301.0f, 790.0f, 119.0f);
					break;
				case "tele_wallace":
					tele.Position = new Vector3(-1303.0f, 395.0f, 96.00f);
					break;
				case "tele_strawberry":
					tele.Position = new Vector3(-1790.0f, -372.5f, 160.0f);
					break;
				case "tele_denis":
					tele.Position = new Vector3(2432.80f, -1216.0f, 46.0f);
					break;
				case "tele_emerald":
					tele.Position = new Vector3(1519.727f, 419.9023f, 89.96617f);
					break;
				case "tele_rhoads":
					tele.Position = new Vector3(1264.4f, -1311f, 77f);
					break;
				case "tele_vanhorn":
					tele.Position = new Vector3(2958.6f, 518.0f, 45.0f);
					break;
				case "tele_annesburg":
					tele.Position = new Vector3(2927.0f, 1325.9f, 44.0f);
					break;
				case "tele_polter":
					tele.Position = new Vector3(-1334.729f, 2448.235f, 308.8669f);
					break;
				case "tele_blackwater":
					tele.Position = new Vector3(-799.8634f, -1299.972f, 43.52706f);
					break;
				case "tele_armadillo":
					tele.Position = new Vector3(-3640.664f, -2610.364f, -13.74456f);
					break;
				// Codes without coordinates are retried rather than failing.
				default:
					status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
					return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}

			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}

		public static CrowdControl.CrowdResponse HonorGood(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Set the player to good honor
			RDR2.GlobalCollection globals = RDR2.Game.Globals;
			// Writes fixed values into two script globals; only the second value differs by honor
			// level: 240, 40 or -240.
			globals[11170].SetInt(0);
			globals[1347633].SetInt(240);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse HonorNeutral(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Set the player to neutral honor
			RDR2.GlobalCollection globals = RDR2.Game.Globals;
			globals[11170].SetInt(0);
			globals[1347633].SetInt(40);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse HonorBad(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Set the player to bad honor
			RDR2.GlobalCollection globals = RDR2.Game.Globals;
			globals[11170].SetInt(0);
			globals[1347633].SetInt(-240);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse RandomClothes(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Retried during a model change or as an animal.
			if(modelchange || isanimal)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
            // Picks 0 to 57. Indices 14, 17, 25 and 28 are replaced by 0.
            int outfit = rnd.Next(58);
            switch (outfit)
            {
                case 14:
                case 17:
                case 25:
                case 28:
                    outfit = 0;
                    break;
            }
			RDR2.Native.PED._EQUIP_META_PED_OUTFIT_PRESET(RDR2.Game.Player.Character.Handle, outfit, false);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse RandomHat(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			if(isanimal)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			uint[] hats = new uint[] { 622113465u, 94979731u, 2997341080u, 694740797u, 2928332366u, 3512734716u, 1033694328u, 1601449994u, 1215696714u };
			// Uses a fixed 9 to match the hats array length.
			int randomhatindex = rnd.Next(9);
			// The chosen hash is equipped on the player's ped.
			RDR2.Native.PED._EQUIP_META_PED_OUTFIT(RDR2.Game.Player.Character.Handle, hats[randomhatindex]);
			// The ped variation is updated after equipping, with fixed flags.
			RDR2.Native.PED._UPDATE_PED_VARIATION(RDR2.Game.Player.Character.Handle, false, true, true, true, false);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse Lightning(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
			string message = "";
			// Strike with lightning near the player
			if(ismission && RDR2.Game.Player.Character.IsOnMount)
			{
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			}
			// A random point within 7 units of the player.
			Vector3 pos = RDR2.Game.Player.Character.Position.Around(7f);
			RDR2.Native.Function.Call(7463648996313618812ul, pos.X, pos.Y, pos.Z);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
		}
		public static CrowdControl.CrowdResponse Weather(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
			// unsafe is needed for the pointer arguments to the native call below.
			unsafe
			{
				CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS;
				uint weather = 0;
				switch(req.code)
				{
					case "sunny":
						weather = 1632247697;
						break;
					case "foggy":
						weather = 3592150529;
						break;
					case "cloudy":
						weather = 821931868;
						break;
					case "rainy":
						weather = 1420204096;
						break;
					case "snowy":
						weather = 4021743606;
						break;
					case "blizzard":
						weather = 669657108;
						break;
					case "thunderstorm":
						weather = 2082228755;
						break;
					case "sandstorm":
						weather = 2977915153;
						break;
				}
				// Set the target weather
				uint currentWeather;
				uint nextWeather;
				float f;
				// The native fills currentWeather, nextWeather and f through pointers to these
				// locals.
				RDR2.Native.Function.Call(776441792054629618ul, &currentWeather, &nextWeather, &f);
				// An unmatched code leaves weather at 0 and is retried. A weather that is already
				// current or next is also retried.
				if(weather == currentWeather || weather == nextWeather || weather == 0)
				{
					status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
					return new CrowdControl.CrowdResponse(req.GetReqID(), status, "");
				}
				// Three native calls in order; only the middle one receives the chosen hash.
				RDR2.Native.Function.Call(9269420620792085699ul);
				RDR2.Native.Function.Call(6419686771189701466ul, weather, 0, 1, 0, 0.0, 0);
				RDR2.Native.Function.Call(15590897156437723881ul);
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, "");
			}
		}
		public static CrowdControl.CrowdResponse OHKO(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            // The STATUS_SUCCESS with duration goes out before the effect is applied, and the
            // returned value is the one-shot status.
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS_ONESHOT;
			string message = "";
			// Player can't get health above 1
			if (GetTimed("ohko") != null || GetTimed("invin") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// 15000 ms by default unless the request carries a duration.
			var t = StartTimed(req, 15000);
			if (t == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// The success with time remaining goes out before health is saved.
			new CrowdControl.CrowdResponse(req.id, CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
			// Health is saved after the timer starts. EndTimed for "ohko" restores it.
			oldhealth = RDR2.Game.Player.Character.Health;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message, (int)((t.dur * 1000) / RDR2.Game.FPS));
		}
		public static CrowdControl.CrowdResponse Invin(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS_ONESHOT;
			string message = "";
			// Player can't be damaged
			if (GetTimed("ohko") != null || GetTimed("invin") != null || RDR2.Game.Player.Invincible)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// 30000 ms by default unless the request carries a duration.
			var t = StartTimed(req, 30000);
			if (t == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			new CrowdControl.CrowdResponse(req.id, CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
			// Set after the success is sent; EndTimed for "invin" clears it.
			RDR2.Game.Player.Invincible = true;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message, (int)((t.dur * 1000) / RDR2.Game.FPS));
		}
		public static CrowdControl.CrowdResponse Freeze(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS_ONESHOT;
			string message = "";
			// Player can't move
			if (RDR2.Game.Player.Character.CurrentVehicle != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// 5000 ms by default unless the request carries a duration.
			var t = StartTimed(req, 5000);
			if (t == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			new CrowdControl.CrowdResponse(req.id, CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
			// RunTimed repeats the freeze each tick and EndTimed releases it.
			RDR2.Native.ENTITY.FREEZE_ENTITY_POSITION(RDR2.Game.Player.Character.Handle, true);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message, (int)((t.dur * 1000) / RDR2.Game.FPS));
		}
		public static CrowdControl.CrowdResponse Drunk(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS_ONESHOT;
			string message = "";
			// Player stumbles around drunk
			if (RDR2.Game.Player.Character.CurrentVehicle != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// 30000 ms by default unless the request carries a duration.
			var t = StartTimed(req, 30000);
			if (t == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			new CrowdControl.CrowdResponse(req.id, CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
			// Several natives and a config flag switch on the effect; EndTimed for "drunk"
			// reverses them.
			Ped player = RDR2.Game.Player.Character;
			RDR2.Native.Function.Call(10795923819931986826ul, RDR2.Game.Player.Character.Handle, true);
			RDR2.Native.Function.Call(15686911915870782761ul, "DRUNK_SHAKE", 1f);
			player.SetConfigFlag(RDR2.ePedScriptConfigFlags.PCF_IsDrunk, true);
			RDR2.Native.Function.Call(4684433203668451423ul, "PlayerDrunk01");
			RDR2.Native.Function.Call(4642313281418361555ul, RDR2.Game.Player.Character.Handle, true, 1f);
			RDR2.Native.Function.Call(4642313281418361555ul, RDR2.Game.Player.Character.Handle, "very_drunk");
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message, (int)((t.dur * 1000) / RDR2.Game.FPS));
		}

		public static CrowdControl.CrowdResponse Spin(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS_ONESHOT;
			string message = "";
			// Camera goes wild
			var t = StartTimed(req, 15000);
			if (t == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// No setup here; RunTimed turns the camera each tick.
			new CrowdControl.CrowdResponse(req.id, CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message, (int)((t.dur * 1000) / RDR2.Game.FPS));
		}
		public static CrowdControl.CrowdResponse Shake(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS_ONESHOT;
			string message = "";
			// Camera shakes like Reinforced Lasso
			if (GetTimed("drunk") != null)
				return new CrowdControl.CrowdResponse(req.GetReqID(), CrowdControl.CrowdResponse.Status.STATUS_RETRY, message);
			// 15000 ms by default unless the request carries a duration.
			var t = StartTimed(req, 15000);
			if (t == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// Unlike the other timed effects, the shake starts before the success is sent.
			RDR2.Native.Function.Call(15686911915870782761ul, "REINFORCED_LASSO_STRUGGLE_SHAKE", 2f);
			new CrowdControl.CrowdResponse(req.id, CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message, (int)((t.dur * 1000) / RDR2.Game.FPS));
		}
		public static CrowdControl.CrowdResponse InfAmmo(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS_ONESHOT;
			string message = "";
			// Player never runs out of ammo
			var t = StartTimed(req, 30000);
			if (t == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			new CrowdControl.CrowdResponse(req.id, CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
			// The baseline is the current weapon's ammo, or 0 with no weapon.
			if (RDR2.Game.Player.Character.Weapons.Current != null)
				oldammo = RDR2.Game.Player.Character.Weapons.Current.Ammo;
			else
				oldammo = 0;
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message, (int)((t.dur * 1000) / RDR2.Game.FPS));
		}
		public static CrowdControl.CrowdResponse InfStam(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS_ONESHOT;
			string message = "";
			// Player never runs out of stamina
			var t = StartTimed(req, 30000);
			if (t == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// All the work happens in RunTimed.
			new CrowdControl.CrowdResponse(req.id, CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message, (int)((t.dur * 1000) / RDR2.Game.FPS));
		}
		public static CrowdControl.CrowdResponse InfDead(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS_ONESHOT;
			string message = "";
			// Player never runs out of deadeye
			var t = StartTimed(req, 30000);
			if (t == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// All the work happens in RunTimed.
			new CrowdControl.CrowdResponse(req.id, CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message, (int)((t.dur * 1000) / RDR2.Game.FPS));
		}
		public static CrowdControl.CrowdResponse Reload(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS_ONESHOT;
			string message = "";
			var t = StartTimed(req, 30000);
			if (t == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// All the work happens in RunTimed.
			new CrowdControl.CrowdResponse(req.id, CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message, (int)((t.dur * 1000) / RDR2.Game.FPS));
		}
		public static CrowdControl.CrowdResponse Pacifist(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS_ONESHOT;
			string message = "";
			// Player can't fire
			var t = StartTimed(req, 15000);
			if (t == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// All the work happens in RunTimed.
			new CrowdControl.CrowdResponse(req.id, CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message, (int)((t.dur * 1000) / RDR2.Game.FPS));
		}
		public static CrowdControl.CrowdResponse SuperJump(CrowdControl.ControlClient client, CrowdControl.CrowdRequest req)
		{
            CrowdControl.CrowdResponse.Status status = CrowdControl.CrowdResponse.Status.STATUS_SUCCESS_ONESHOT;
			string message = "";
			// Player can jump really high
			var t = StartTimed(req, 15000);
			if (t == null)
			{
				status = CrowdControl.CrowdResponse.Status.STATUS_RETRY;
				return new CrowdControl.CrowdResponse(req.GetReqID(), status, message);
			}
			// All the work happens in RunTimed.
			new CrowdControl.CrowdResponse(req.id, CrowdControl.CrowdResponse.Status.STATUS_SUCCESS, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
			return new CrowdControl.CrowdResponse(req.GetReqID(), status, message, (int)((t.dur * 1000) / RDR2.Game.FPS));
		}

		/// <summary>
		/// Acts on timed events; pauses and resumes them, or ends them when duration is up.
		/// Durations are counted in frames.
		/// </summary>
		public static void ProcessTimed()
		{
			// ready is read once for all timers in this tick.
			bool ready = isReady();
			// Ended entries are collected and removed after the loop, because timers cannot change
			// during the foreach.
			List<TimerEntry> toremove = new List<TimerEntry>();
			foreach (var t in timers)
			{
				if (ready)
				{
					if (t.paused)
					{
						// Inform resumption
						new CrowdControl.CrowdResponse(t.id, CrowdControl.CrowdResponse.Status.STATUS_RESUME, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
						// The resume message carries the remaining frames converted to ms at the
						// current FPS.
						t.paused = false;
					}
					// Example: 900 frames is 15 s at 60 FPS. The effect ends on the tick dur
					// reaches 0, and RunTimed is skipped on that tick.
					t.dur--;
					if (t.dur <= 0)
					{
						EndTimed(t);
						toremove.Add(t);
					}
					else
					{
						// RunTimed only runs while the entry still has frames left.
						RunTimed(t.code);
					}
				}
				else
				{
					if (!t.paused)
					{
						// Inform pausation
						new CrowdControl.CrowdResponse(t.id, CrowdControl.CrowdResponse.Status.STATUS_PAUSE, "", (int)((t.dur * 1000) / RDR2.Game.FPS)).TrySend(CrowdControl.ControlClient.Socket);
						// Paused entries keep their dur and are not counted down.
						t.paused = true;
					}
				}
			}
			foreach (var r in toremove)
			{
				// Removed only after the loop has finished.
				timers.Remove(r);
			}
		}
		/// <summary>
		/// Gets the timed effect with the supplied code, or null if there isn't one.
		/// </summary>
		public static TimerEntry GetTimed(string code)
		{
            // Linear scan returning the first match; StartTimed keeps codes unique.
            foreach (var t in timers)
				if (t.code == code)
					return t;
			return null;
        }

		/// <summary>
		/// Gets the timed effect with the supplied code prefix, or null if there isn't one.
		/// </summary>
		public static TimerEntry GetTimedPrefix(string prefix)
		{
            // StartsWith with the current culture. Example: "model_" matches "model_animal".
            foreach (var t in timers)
				if (t.code.StartsWith(prefix))
					return t;
			return null;
        }

		/// <summary>
		/// Initiates a timed effect.<br/>
		/// Returns null on failure.<br/>
		/// </summary>
		public static TimerEntry StartTimed(CrowdControl.CrowdRequest req, int dur)
		{
			// Below 15 FPS no timer starts, and callers retry.
			if (RDR2.Game.FPS < 15f)
				return null;
			// Only one timer per code; a second request for a running code returns null.
			foreach (var t in timers)
			{
				if (t.code == req.code)
					return null;
			}
			// A non-zero duration from the request replaces the default.
			if (req.duration != 0)
				dur = req.duration;
			// Milliseconds become frames at the current FPS. Example: 30000 ms at 60 FPS gives
			// 1800 frames. A later FPS change does not rescale it.
			var tim = new TimerEntry(req.id, req.code, (int)((dur * RDR2.Game.FPS) / 1000f));
			// The entry is added before the caller sends its success.
			timers.Add(tim);
			return tim;
		}

		/// <summary>
		/// One active tick of a timed effect.
		/// </summary>
		public unsafe static void RunTimed(string code)
		{
			// Codes without a case, such as "drunk", "shake", "invin" and the model_ codes, do
			// nothing per tick.
			switch (code)
			{
				// Pacifist: block firing
				case "pacifist":
					// Firing is blocked only for the current frame, so it must be repeated every
					// tick.
					RDR2.Game.Player.DisableFiringThisFrame(true);
					break;
				// Superjump: re-enabled every tick
				case "superjump":
					RDR2.Game.Player.SetSuperJumpThisFrame();
					break;
				// OHKO: lock HP at 1
				case "ohko":
					// Health above 1 is forced back to 1 every tick.
					if (RDR2.Game.Player.Character.Health > 1)
						RDR2.Game.Player.Character.Health = 1;
					break;
				// Freeze: pin player position each tick
				case "freeze":
					// The freeze is set again each tick in case something released it.
					RDR2.Native.ENTITY.FREEZE_ENTITY_POSITION(RDR2.Game.Player.Character.Handle, true);
					break;
				// Spin: turn the camera heading a little each tick
				case "spin":
					// Adds 1 degree per tick, about 60 degrees a second at 60 FPS.
					float heading = RDR2.Native.Function.Call<float>(14171690264804563114ul);
					heading++;
					RDR2.Native.Function.Call(6709995262649421937ul, heading, 1f);
					break;
				// Reload: force a reload when the clip still holds ammo
				case "reload":
					if (RDR2.Game.Player.Character.Weapons.Current != null)
					{
						// The clip count is read through a pointer to this local.
						int clip = 0;
						// Only forces a reload while the clip holds more than one round.
						if (RDR2.Native.Function.Call<bool>(3319718231269668700ul, RDR2.Game.Player.Character.Handle, &clip, (uint)RDR2.Game.Player.Character.Weapons.Current.Hash) && clip > 1)
						{
							// A reload is forced with the current weapon hash.
							RDR2.Native.Function.Call(15911966477853176983ul, RDR2.Game.Player.Character.Handle, (uint)RDR2.Game.Player.Character.Weapons.Current.Hash, 1);
						}
					}
					break;
				// Infammo: top up current weapon
				case "infammo":
					if (RDR2.Game.Player.Character.Weapons.Current != null)
					{
						// A rise in ammo becomes the new baseline. A drop of under 3 is refilled.
						// A larger drop is taken as a new baseline, and 0 is raised to 1.
						if (RDR2.Game.Player.Character.Weapons.Current.Ammo > oldammo)
						{
							// Example: baseline 12 and ammo 10 gives a gap of 2 < 3, so it goes
							// back to 12; ammo 5 gives a gap of 7, so 5 becomes the baseline.
							oldammo = RDR2.Game.Player.Character.Weapons.Current.Ammo;
						} else if (oldammo - RDR2.Game.Player.Character.Weapons.Current.Ammo < 3) {
							RDR2.Game.Player.Character.Weapons.Current.Ammo = oldammo;
						} else {
							oldammo = RDR2.Game.Player.Character.Weapons.Current.Ammo;
							if(oldammo == 0)
							{
								oldammo = 1;
								RDR2.Game.Player.Character.Weapons.Current.Ammo = oldammo;
							}
						}
					}
					break;
				// Infstam: keep stamina full
				case "infstam":
					// The same call as FillStamina.
					RDR2.Native.Function.Call<float>(7446280667056284191ul, RDR2.Game.Player.Character.Handle, 100f);
					break;
				// Infdead: keep deadeye full
				case "infdead":
					RDR2.Native.Function.Call<float>(5851401742824161889ul, RDR2.Game.Player.Handle, 100f, 0, 0, 1);
					break;
			}
		}
		/// <summary>
		/// Finish up a timed effect and announce that it stopped.
		/// </summary>
		/// <param name="entry">The effect to end.</param>
		public static void EndTimed(TimerEntry entry)
		{
			// Announce the effect has finished
			new CrowdControl.CrowdResponse(entry.id, CrowdControl.CrowdResponse.Status.STATUS_STOP).TrySend(CrowdControl.ControlClient.Socket);
			// Model entries only set targetmodel here. The tick loop does the actual swap once the
			// model is loaded and the player is on foot.
			if (entry.code.StartsWith("model_"))
			{
				// Switch back to the saved player model
				targetmodel = playermodel;
				modelchange = false;
				targetanimal = false;
				// The same native call ChangeModel makes for a new model, here with the saved
				// model hash.
				RDR2.Native.Function.Call(18025937035260787760ul, (uint)playermodel.Hash, true);
			}
			switch (entry.code)
			{
				case "ohko":
					// Health goes back to the value OHKO saved, whatever happened during the
					// effect.
					RDR2.Game.Player.Character.Health = oldhealth;
					break;
				case "invin":
					// Invincibility is switched off when the timer ends.
					RDR2.Game.Player.Invincible = false;
					break;
				case "freeze":
					// Releases the freeze that RunTimed kept setting.
					RDR2.Native.ENTITY.FREEZE_ENTITY_POSITION(RDR2.Game.Player.Character.Handle, false);
					break;
				case "shake":
					// The same native with true ends both the shake and the drunk effect.
					RDR2.Native.Function.Call(16203463080980211193ul, true);
					break;
				case "drunk":
					// Reverses the drunk setup, including the config flag and the ped's mood and
					// movement settings.
					RDR2.Native.Function.Call(10795923819931986826ul, RDR2.Game.Player.Character.Handle, false);
					RDR2.Native.Function.Call(16203463080980211193ul, true);
					RDR2.Game.Player.Character.SetConfigFlag(RDR2.ePedScriptConfigFlags.PCF_IsDrunk, false);
					RDR2.Native.Function.Call(13041707943063647124ul, "PlayerDrunk01");
					RDR2.Native.Function.Call(4642313281418361555ul, RDR2.Game.Player.Character.Handle, false, 0f);
					RDR2.Native.Function.Call(10535471438042266574ul, RDR2.Game.Player.Character.Handle, "arthur_healthy");
					RDR2.Native.Function.Call(9941106486678434972ul, RDR2.Game.Player.Character.Handle, "default");
					break;
			}
		}

        /// <summary>
        /// Waits after every EffectBatchSize items, but not after the last one. Example: with a
        /// batch of 4 and 10 items, it waits after 4 and 8.
        /// </summary>
        private static void BatchDelay(int processed, int total)
        {
            if (processed > 0 && processed % CrowdControl.CrowdControlSettings.EffectBatchSize == 0 && processed < total)
                RDR2.Script.Wait(CrowdControl.CrowdControlSettings.EffectBatchDelayMs);
        }

        /// <summary>
        /// Hand a spawned ped back to the engine without deleting it.
        /// </summary>
        private static unsafe void ReleasePedToEngine(Ped p)
        {
            try
            {
                // The native takes a pointer, so the handle is copied into a local and its address
                // passed.
                int handle = p.Handle;
                RDR2.Native.ENTITY.SET_PED_AS_NO_LONGER_NEEDED(&handle);
            }
            catch { }
        }

        private static unsafe void ReleaseVehicleToEngine(Vehicle v)
        {
            try
            {
                // The native takes a pointer, so the handle is copied into a local and its address
                // passed.
                int handle = v.Handle;
                RDR2.Native.ENTITY.SET_VEHICLE_AS_NO_LONGER_NEEDED(&handle);
            }
            catch { }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip items. Dead or missing entries are dropped.
        /// Living ones farther than 200 units are released, except the vehicle the player is in.
        /// </summary>
        private static void PruneSpawnLists()
        {
            // Without a player ped, only dead or missing entries are pruned.
            Vector3 playerPos = default(Vector3);
            bool havePlayer = false;
            Ped player = RDR2.Game.Player?.Character;
            if (player != null && player.Exists())
            {
                playerPos = player.Position;
                havePlayer = true;
            }

            for (int i = nspawns.Count - 1; i >= 0; i--)
            {
                Ped p = nspawns[i];
                if (p == null || !p.Exists() || p.IsDead)
                {
                    if (p != null)
                    {
                        if (p.Exists())
                            ReleasePedToEngine(p);
                        // Labels are keyed by handle, so they are removed together with the ped.
                        spawnLabels.Remove(p.Handle);
                        namePlateLastVisible.Remove(p.Handle);
                    }
                    nspawns.RemoveAt(i);
                    continue;
                }

                // A living ped farther than 200 units is released and dropped from the lists.
                if (havePlayer && p.Position.DistanceTo(playerPos) > SpawnReleaseDistance)
                {
                    ReleasePedToEngine(p);
                    spawnLabels.Remove(p.Handle);
                    namePlateLastVisible.Remove(p.Handle);
                    nspawns.RemoveAt(i);
                }
            }

            for (int i = vspawns.Count - 1; i >= 0; i--)
            {
                Vehicle v = vspawns[i];
                if (v == null || !v.Exists() || v.IsDead)
                {
                    if (v != null && v.Exists())
                        ReleaseVehicleToEngine(v);
                    vspawns.RemoveAt(i);
                    continue;
                }

                // The vehicle the player sits in is never released for distance.
                if (havePlayer && v != player.CurrentVehicle && v.Position.DistanceTo(playerPos) > SpawnReleaseDistance)
                {
                    ReleaseVehicleToEngine(v);
                    vspawns.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Shared filter: excludes null, missing and player peds, and by default also non-humans
        /// and the dead.
        /// </summary>
        private static bool IsValidNearbyPed(Ped ped, bool allowDead = false, bool requireHuman = true)
        {
            if (ped == null || !ped.Exists() || ped.IsPlayer)
                return false;
            if (requireHuman && !ped.IsHuman)
                return false;
            if (!allowDead && ped.IsDead)
                return false;
            return true;
        }

        private static bool IsValidNearbyVehicle(Vehicle veh, bool requireDriveable = false)
        {
            if (veh == null || !veh.Exists() || veh.IsDead)
                return false;
            // The null-conditional reads give null when there is no player or ped, and then no
            // vehicle is excluded.
            Vehicle currentVeh = RDR2.Game.Player?.Character?.CurrentVehicle;
            if (currentVeh != null && veh == currentVeh)
                return false;
            if (requireDriveable && !veh.IsDriveable)
                return false;
            return true;
        }

        /// <summary>
        /// Strictly less than range, measured from the player's ped.
        /// </summary>
        private static bool IsWithinRange(Entity entity, float range)
        {
            return entity != null && entity.Exists() && entity.Position.DistanceTo(RDR2.Game.Player.Character.Position) < range;
        }

        /// <summary>
        /// Combines the nearby checks with a rising-speed limit of 4 and requires the ped to be on
        /// foot.
        /// </summary>
        private static bool IsLaunchablePed(Ped ped, float range)
        {
            return IsValidNearbyPed(ped) &&
                   IsWithinRange(ped, range) &&
                   ped.Velocity.Z < 4f &&
                   ped.CurrentVehicle == null &&
                   !ped.IsOnMount;
        }

        /// <summary>
        /// Excludes the player's vehicle and vehicles already rising at 4 or more.
        /// </summary>
        private static bool IsLaunchableVehicle(Vehicle veh, float range)
        {
            return IsValidNearbyVehicle(veh) && IsWithinRange(veh, range) && veh.Velocity.Z < 4f;
        }

        private static bool IsHorsePed(Ped ped, bool allowDead = false)
        {
            if (ped == null || !ped.Exists() || ped.IsPlayer)
                return false;
            if (!allowDead && ped.IsDead)
                return false;
            // The model hash goes to a native that returns a bool, which decides the result.
            return RDR2.Native.Function.Call<bool>(8586703582429571330ul, ped.Model.Hash);
        }

        /// <summary>
        /// A missing ped counts as the player's horse, so callers skip it.
        /// </summary>
        private static bool IsPlayersHorse(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return true;

            // Three handles are read: the mount, the last mount and the last dead-eye mount.
            int mount = RDR2.Native.Function.Call<int>(5114412290720694185ul, RDR2.Game.Player.Handle);
            int lastMount = RDR2.Native.Function.Call<int>(13006484591667159795ul, RDR2.Game.Player.Handle);
            int lastDeadeyeMount = RDR2.Native.Function.Call<int>(15273751827106910261ul, RDR2.Game.Player.Handle);
            return ped.Handle == mount || ped.Handle == lastMount || ped.Handle == lastDeadeyeMount;
        }

        /// <summary>
        /// When count would pass 48, true is returned only if 48 or more are already tracked,
        /// because AddSpawn then evicts the oldest. Example: 48 tracked allows a spawn, 41 tracked
        /// with 8 requested does not.
        /// </summary>
        private static bool CheckSpawnPed(int count)
        {
            if (nspawns.Count + count > 48)
                return nspawns.Count >= 48;
            return true;
        }

        /// <summary>
        /// Same rule as CheckSpawnPed, with a limit of 32, or 5 during a mission.
        /// </summary>
        private static bool CheckSpawnVehicle(int count)
        {
            int limit = 32;
            // A mission lowers the vehicle limit from 32 to 5.
            if (RDR2.Game.InMission || RDR2.Game.IsMissionActive)
                limit = 5;
            if (vspawns.Count + count > limit)
                return vspawns.Count >= limit;
            return true;
        }

        /// <summary>
        /// Create a townfolk ped with a random outfit variation.
        /// </summary>
        private static Ped TryCreateTownPed(Vector3 position, float heading = -1f)
        {
            // A random model from TownfolkPeds.
            PedHash model = (PedHash)TownfolkPeds[rnd.Next(TownfolkPeds.Length)];
            // A negative heading means 0.
            Ped p = heading >= 0f
                ? World.CreatePed(model, position, heading)
                : World.CreatePed(model, position, 0f);
            if (p == null || !p.Exists())
                return null;
            // A failure to randomize the outfit still returns the ped.
            try
            {
                RDR2.Native.PED._SET_RANDOM_OUTFIT_VARIATION(p.Handle, true);
            }
            catch { }
            return p;
        }

        /// <summary>
        /// Turns a missing vehicle into null for callers.
        /// </summary>
        private static Vehicle TryCreateVehicle(VehicleHash type, Vector3 position, float heading)
        {
            Vehicle v = World.CreateVehicle(type, position, heading);
            if (v == null || !v.Exists())
                return null;
            return v;
        }

        /// <summary>
        /// Combat flags are set and old tasks are cleared before the combat task, so the ped
        /// attacks the player.
        /// </summary>
        private static void SetupCombatPed(Ped ped)
        {
            // Invalid or dead peds are left untouched.
            if (!IsValidNearbyPed(ped))
                return;
            ped.RelationshipGroup = fightGroup;
            // Two flags, 5 and 46, are set to true through the same native.
            RDR2.Native.Function.Call(11490816196028522521ul, ped.Handle, 5, true);
            RDR2.Native.Function.Call(11490816196028522521ul, ped.Handle, 46, true);
            ped.Task.ClearTasks(true);
            ped.Task.Combat(RDR2.Game.Player.Character, 10000);
        }

        /// <summary>
        /// Returns null instead of an empty list when no vehicle is in range. Callers check for
        /// null.
        /// </summary>
        private static List<Vehicle> GetNearbyVehicles(float range)
        {
            // Returns null when the world scan itself returns null.
            Vehicle[] all = World.GetAllVehicles();
            if (all == null)
                return null;
            // Stays null until the first vehicle in range.
            List<Vehicle> nearby = null;
            foreach (Vehicle v in all)
            {
                if (!IsWithinRange(v, range)) continue;
                if (nearby == null)
                    nearby = new List<Vehicle>();
                nearby.Add(v);
            }
            return nearby;
        }

        public static void AddSpawn(Vehicle veh)
        {
            // A missing vehicle is not tracked.
            if (veh == null || !veh.Exists())
                return;
            int limit = 32;
            if (RDR2.Game.InMission || RDR2.Game.IsMissionActive)
                limit = 5;
            // At the limit, removes the first tracked vehicle the player is not in and deletes it
            // if it still exists.
            if (vspawns.Count >= limit)
            {
                // The player's current vehicle is skipped when looking for one to remove.
                for (int i = 0; i < vspawns.Count; i++)
                {
                    Vehicle v = vspawns[i];
                    if (v == RDR2.Game.Player.Character.CurrentVehicle)
                        continue;
                    // The loop always breaks right after this removal, so the index is never used
                    // again.
                    vspawns.Remove(v);
                    if (!v.Exists())
                        break;
                    try { v.Delete(); } catch { }
                    break;
                }
            }
            // The new vehicle is appended, so the list stays oldest first.
            vspawns.Add(veh);
        }

        public static void AddSpawn(Ped ped, string viewer = null)
        {
            if (ped == null || !ped.Exists())
                return;
            // At 48, the oldest ped is removed and deleted, along with its label and plate
            // timestamp.
            if (nspawns.Count >= 48)
            {
                // nspawns[0] is the oldest, because peds are appended at the end.
                Ped p = nspawns[0];
                nspawns.Remove(p);
                if (p != null)
                {
                    spawnLabels.Remove(p.Handle);
                    namePlateLastVisible.Remove(p.Handle);
                }
                if (p.Exists())
                {
                    try { p.Delete(); } catch { }
                }
            }
            nspawns.Add(ped);
            // Names are trimmed and cut to 25 characters. Blank names get no plate.
            if (!string.IsNullOrWhiteSpace(viewer))
            {
                // Example: "  name  " becomes "name"; a 30-character name keeps its first 25.
                string safe = viewer.Trim();
                if (safe.Length > 25)
                    safe = safe.Substring(0, 25);
                // Keyed by handle; a later ped with the same handle overwrites the entry.
                spawnLabels[ped.Handle] = safe;
            }
        }

        /// <summary>
        /// Saves the player's outfit, attribute ranks, deadeye level and clothes.
        /// </summary>
        private static unsafe void SavePlayerAttributes()
        {
            Ped player = RDR2.Game.Player.Character;
            Player realPlayer = RDR2.Game.Player;

            // The outfit value is read from the player's ped before the swap.
            playerOutfit = RDR2.Native.Function.Call<uint>(3483146409871567450ul, player.Handle);

            // Three indices, 0 to 2, each read into playerAttributesRanks.
            for (int i = 0; i < 3; i++)
            {
                playerAttributesRanks[i] = RDR2.Native.Function.Call<int>(1473039860767470140ul, player.Handle, i);
            }

            // Read from the Player, not the ped.
            playerDeadEyeLevel = RDR2.Native.Function.Call<int>(14764988249854493535ul, realPlayer.Handle);

            playerOldClothes.Clear();

            // save clothes stuffs
            int count = RDR2.Native.Function.Call<int>(11971384123627577485ul, player.Handle);
            // Only non-zero component hashes are kept.
            for (int component = 0; component < count; component++)
            {
                // Two zeroed 4-byte structs are passed as pointers for each component.
                ComponentsStruct intTemp = new ComponentsStruct(0);
                ComponentsStruct intTemp1 = new ComponentsStruct(0);
                uint componentHash = RDR2.Native.Function.Call<uint>(8627268931001909819ul, player.Handle, component, true, (int*)&intTemp, (int*)&intTemp1);
                if (componentHash != 0)
                {
                    playerOldClothes.Add(componentHash);
                }
            }
        }
        /// <summary>
        /// A 4-byte struct with one uint, used only as a pointer target; the constructor argument
        /// is ignored and the field starts at 0.
        /// </summary>
        private struct ComponentsStruct
        {
            uint param;
            public ComponentsStruct(int n)
            {
                this.param = 0;
            }
        }
        /// <summary>
        /// Resets the player attributes to SavePlayerAttributes-acquired values.
        /// </summary>
        private static void RestorePlayerAttributes()
        {
            Ped player = RDR2.Game.Player.Character;
            Player realPlayer = RDR2.Game.Player;

            // An outfit value of 0 is not re-equipped.
            if (playerOutfit != 0)
                RDR2.Native.PED._EQUIP_META_PED_OUTFIT_PRESET(RDR2.Game.Player.Character.Handle, (int)playerOutfit, false);

            // Indices 0 to 2 are written back from playerAttributesRanks.
            for (int i = 0; i < 3; i++)
            {
                RDR2.Native.Function.Call(6746724304467514597ul, player.Handle, i, playerAttributesRanks[i]);
            }

            // Written to the Player, not the ped.
            RDR2.Native.Function.Call(17365473863730640315ul, realPlayer.Handle, playerDeadEyeLevel);

            //restore clothes
            foreach (uint comp in playerOldClothes)
            {
                // Each saved component hash is applied again with fixed 1, 1, 1 arguments.
                RDR2.Native.Function.Call(15251352194024488921ul, player.Handle, comp, 1, 1, 1);
            }

        }
        /// <summary>
        /// Records the player's weapons and ammo so they can be restored later.
        /// </summary>
        private static void SaveWeapons()
        {
            Log("Saving Weapons");
            try
            {
                // Diagnostic log lines before the scan.
                Log(string.Format("Player {0}", RDR2.Game.Player));
                Log(string.Format("Character {0}", RDR2.Game.Player.Character));
                Log(string.Format("Weapons {0}", RDR2.Game.Player.Character.Weapons));
                Log(string.Format("Current {0}", RDR2.Game.Player.Character.Weapons.Current));
                // Goes through every eWeapon value. The equipped one keeps its clip count; the
                // others are saved with a clip of 0.
                foreach (eWeapon w in Enum.GetValues(typeof(eWeapon)))
                {
                    // Enum.GetValues over eWeapon; every owned weapon other than unarmed is
                    // recorded.
                    if (RDR2.Game.Player.Character.Weapons.HasWeapon((uint)w) && (int)w != UnarmedWeaponHash)
                    {
                        if (RDR2.Game.Player.Character.Weapons.Current != null && RDR2.Game.Player.Character.Weapons.Current.Hash == w)
                        {
                            RDR2.Weapon curw = RDR2.Game.Player.Character.Weapons.Current;
                            Log(string.Format("Saving Weapon: {0} {1} {2}", w.ToString("X"), curw, curw.Ammo));
                            // true marks the equipped weapon.
                            weapons.Add(new WeaponEntry(w, curw.Ammo, curw.AmmoInClip, true));
                        }
                        else
                        {
                            // Other weapons' ammo comes from a native call with the weapon hash.
                            int amount = RDR2.Native.Function.Call<int>(97480644549409105ul, RDR2.Game.Player.Character.Handle, (uint)w);
                            Log(string.Format("Saving Weapon: {0} {1}", w.ToString("X"), amount));
                            weapons.Add(new WeaponEntry(w, amount, 0, false));
                        }
                    }
                }
            } catch (System.Exception e) {
                // An exception stops the scan; entries saved so far stay in the list.
                Log(e.ToString());
            }
            Log ("Done Saving Weapons");
        }

        /// <summary>
        /// Restores weapons from SaveWeapons.
        /// </summary>
        private static void RestoreWeapons()
        {
            Log("Restoring Weapons");
            try
            {
                foreach (WeaponEntry w in weapons)
                {
                    // Only give weapons the player does not have now
                    if (!RDR2.Game.Player.Character.Weapons.HasWeapon((uint)w.hash))
                    {
                        Log("Restoring Weapon: " + w.hash.ToString("X"));
                        // The saved ammo is given with the weapon.
                        RDR2.Game.Player.Character.Weapons.Give((uint)w.hash, w.ammo);
                        // The clip count is applied after Give; weapons that were not equipped
                        // were saved with 0.
                        RDR2.Game.Player.Character.Weapons[(uint)w.hash].AmmoInClip = w.clip;
                    }
                    else
                    {
                        Log("Already Had Weapon: " + w.hash.ToString("X"));
                    }
                }
                // Cleared only after the whole loop; an exception leaves the list for the next
                // restore.
                weapons.Clear();
            } catch (System.Exception e) {
                Log(e.ToString());
            }
            Log("Done Restoring Weapons");
        }

        /// <summary>
        /// Value type filled by CaptureGameStateDebugSnapshot; every flag defaults to false.
        /// </summary>
        private struct GameStateDebugSnapshot
        {
            public bool Paused;
            public bool Loading;
            public bool Cutscene;
            public bool ControlOn;
            public bool InMission;
            public bool PlayerDead;
            public bool Arrested;
            public bool OnMount;
            public bool InVehicle;
        }
	}
}
