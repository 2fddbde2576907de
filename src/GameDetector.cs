/*
 * Ranks running processes by how game-like they look, and gives recognised ones a display label.
 * ScoreProcess adds fixed weights from four independent signals: a name found in the KnownGames
 * table, an executable path under a common launcher library root (tested by IsInGameDirectory), a
 * large working set, and a main window. GetKnownDisplayName looks up the same table to turn a
 * process name into a label, and returns null for any name not in it. Both tables are static and
 * are not modified after type initialisation in this class, so calls need no set order and share
 * no changing state.
 */
using System;
using System.Collections.Generic;

namespace EFT_FPS_PLZ;

/// <summary>
/// Bank of "things that look like a game" heuristics: gives each process a
/// score so the most likely real games can be sorted to the top, and maps
/// known process names to friendly game names.
///
/// Design notes:
///   * Lists are static and case-insensitive — process names and paths can come
///     in any case from Win32 / WinRT / Toolhelp.
/// </summary>
internal static class GameDetector
{
    /// <summary>
    /// Friendly names for known games, used to label real foreground games
    /// independently of the EXE path.
    /// </summary>
    private static readonly Dictionary<string, string> KnownGames = new(StringComparer.OrdinalIgnoreCase)
    {
        // Source/Valve
        ["cs2"]                  = "Counter-Strike 2",
        ["csgo"]                 = "Counter-Strike: Global Offensive",
        ["dota2"]                = "Dota 2",
        ["hl2"]                  = "Half-Life 2",
        ["left4dead2"]           = "Left 4 Dead 2",
        ["portal2"]              = "Portal 2",
        ["tf_win64"]             = "Team Fortress 2",

        // Riot
        ["VALORANT-Win64-Shipping"] = "Valorant",
        ["LeagueClient"]         = "League of Legends (Client)",
        ["League of Legends"]    = "League of Legends",
        ["RiotClientServices"]   = "Riot Client",
        ["LoR"]                  = "Legends of Runeterra",

        // Epic
        ["FortniteClient-Win64-Shipping"] = "Fortnite",
        ["FortniteLauncher"]     = "Fortnite Launcher",
        ["RocketLeague"]         = "Rocket League",

        // Blizzard
        ["Overwatch"]            = "Overwatch 2",
        ["Diablo IV"]            = "Diablo IV",
        ["Diablo III64"]         = "Diablo III",
        ["Wow"]                  = "World of Warcraft",
        ["WowClassic"]           = "WoW Classic",
        ["Hearthstone"]          = "Hearthstone",
        ["HeroesOfTheStorm_x64"] = "Heroes of the Storm",
        ["StarCraft II_x64"]     = "StarCraft II",

        // EA / Activision
        ["cod"]                  = "Call of Duty",
        ["cod23-cod"]            = "Call of Duty: Modern Warfare III",
        ["BlackOpsColdWar"]      = "CoD: Black Ops Cold War",
        ["ModernWarfare"]        = "CoD: Modern Warfare",
        ["bf2042"]               = "Battlefield 2042",
        ["BF2042_Trial"]         = "Battlefield 2042 Trial",
        ["bf1"]                  = "Battlefield 1",
        ["bfv"]                  = "Battlefield V",
        ["bf4"]                  = "Battlefield 4",
        ["FIFA23"]               = "FIFA 23",
        ["FIFA24"]               = "EA Sports FC 24",
        ["EAFC25"]               = "EA Sports FC 25",
        ["Madden24"]             = "Madden NFL 24",
        ["NeedForSpeedUnbound"]  = "Need for Speed Unbound",
        ["NeedForSpeedHeat"]     = "Need for Speed Heat",
        ["starwarsjedifallenorder"] = "Star Wars Jedi: Fallen Order",
        ["JediSurvivor"]         = "Star Wars Jedi: Survivor",
        ["Titanfall2"]           = "Titanfall 2",
        ["r5apex"]               = "Apex Legends",
        ["SimsLC"]               = "The Sims 4",
        ["MassEffectLegendaryEdition"] = "Mass Effect Legendary Edition",
        ["DeadSpace"]            = "Dead Space (2023)",
        ["DragonAgeTheVeilguard"] = "Dragon Age: The Veilguard",

        // Ubisoft
        ["RainbowSix"]           = "Rainbow Six Siege",
        ["RainbowSix_BE"]        = "Rainbow Six Siege (BattlEye)",
        ["ACV"]                  = "Assassin's Creed Valhalla",
        ["ACOdyssey"]            = "Assassin's Creed Odyssey",
        ["ACOrigins"]            = "Assassin's Creed Origins",
        ["ACMirage"]             = "Assassin's Creed Mirage",
        ["ACShadows"]            = "Assassin's Creed Shadows",
        ["FarCry6"]              = "Far Cry 6",
        ["FarCry5"]              = "Far Cry 5",
        ["TheDivision2"]         = "The Division 2",
        ["GhostRecon"]           = "Ghost Recon Breakpoint",
        ["WatchDogsLegion"]      = "Watch Dogs: Legion",
        ["StarWarsOutlaws"]      = "Star Wars Outlaws",

        // FromSoft
        ["eldenring"]            = "Elden Ring",
        ["DarkSoulsIII"]         = "Dark Souls III",
        ["DarkSoulsRemastered"]  = "Dark Souls Remastered",
        ["sekiro"]               = "Sekiro: Shadows Die Twice",
        ["armoredcore6"]         = "Armored Core VI",

        // Rockstar
        ["GTA5"]                 = "Grand Theft Auto V",
        ["GTA6"]                 = "Grand Theft Auto VI",
        ["PlayGTAV"]             = "GTA V (Rockstar Launcher)",
        ["RDR2"]                 = "Red Dead Redemption 2",

        // Bethesda
        ["SkyrimSE"]             = "Skyrim Special Edition",
        ["Fallout4"]             = "Fallout 4",
        ["Fallout76"]            = "Fallout 76",
        ["Starfield"]            = "Starfield",
        ["TESVI"]                = "The Elder Scrolls VI",

        // CD Projekt
        ["Cyberpunk2077"]        = "Cyberpunk 2077",
        ["witcher3"]             = "The Witcher 3",

        // Square Enix
        ["ffxiv_dx11"]           = "Final Fantasy XIV",
        ["ffxvi-demo"]           = "Final Fantasy XVI Demo",
        ["FFXVI"]                = "Final Fantasy XVI",
        ["FFVIIR"]               = "Final Fantasy VII Remake",
        ["FFVIIRE"]              = "Final Fantasy VII Rebirth",
        ["NieR Replicant ver.1.22474487139"] = "NieR Replicant",
        ["NieRAutomata"]         = "NieR: Automata",
        ["TriangleStrategy"]     = "Triangle Strategy",
        ["DRAGON QUEST XI S"]    = "Dragon Quest XI S",

        // Capcom
        ["MonsterHunterWorld"]   = "Monster Hunter: World",
        ["MonsterHunterRise"]    = "Monster Hunter Rise",
        ["MHWilds-Win64-Shipping"] = "Monster Hunter Wilds",
        ["re2"]                  = "Resident Evil 2",
        ["re3"]                  = "Resident Evil 3",
        ["re4"]                  = "Resident Evil 4",
        ["re8"]                  = "Resident Evil Village",
        ["DevilMayCry5"]         = "Devil May Cry 5",
        ["StreetFighter6"]       = "Street Fighter 6",

        // Bandai Namco
        ["TekkenGame-Win64-Shipping"] = "Tekken 8",
        ["ELDEN_RING_NIGHTREIGN"] = "Elden Ring Nightreign",
        ["Tales of Arise"]       = "Tales of Arise",
        ["SCARLET NEXUS"]        = "Scarlet Nexus",
        ["DragonBallFighterZ"]   = "Dragon Ball FighterZ",
        ["ACE COMBAT 7"]         = "Ace Combat 7",

        // Sony / Naughty Dog / Santa Monica
        ["GodOfWar"]             = "God of War (2018)",
        ["GoWR"]                 = "God of War Ragnarok",
        ["HorizonZeroDawn"]      = "Horizon Zero Dawn",
        ["HorizonForbiddenWest"] = "Horizon Forbidden West",
        ["SpiderMan"]            = "Marvel's Spider-Man",
        ["SpiderMan2"]           = "Marvel's Spider-Man 2",
        ["sly_Win64_Shipping"]   = "Uncharted: Legacy of Thieves",
        ["TheLastOfUsPartI"]     = "The Last of Us Part I",
        ["DaysGone"]             = "Days Gone",
        ["Returnal"]             = "Returnal",
        ["GhostOfTsushima"]      = "Ghost of Tsushima",
        ["RatchetAndClank"]      = "Ratchet & Clank: Rift Apart",

        // Sony PlayStation-published ports
        ["HellDivers2"]          = "Helldivers 2",

        // Microsoft / Xbox Studios
        ["HaloInfinite"]         = "Halo Infinite",
        ["FlightSimulator"]      = "Microsoft Flight Simulator",
        ["FlightSimulator2024"]  = "Microsoft Flight Simulator 2024",
        ["ForzaHorizon5"]        = "Forza Horizon 5",
        ["ForzaHorizon4"]        = "Forza Horizon 4",
        ["ForzaMotorsport"]      = "Forza Motorsport",
        ["Grounded"]             = "Grounded",
        ["SeaOfThieves"]         = "Sea of Thieves",

        // Mojang / Minecraft
        ["Minecraft.Windows"]    = "Minecraft (Bedrock)",
        ["javaw"]                = "Minecraft (Java)",
        ["MinecraftDungeons"]    = "Minecraft Dungeons",

        // Other AAA
        ["AgeOfEmpires3DE"]      = "Age of Empires III DE",
        ["AoE4"]                 = "Age of Empires IV",
        ["Gears5"]               = "Gears 5",
        ["StateOfDecay2-Win64-Shipping"] = "State of Decay 2",
        ["Psychonauts2-WinGDK-Shipping"] = "Psychonauts 2",
        ["msfs"]                 = "Flight Simulator",

        // Indies
        ["Stardew Valley"]       = "Stardew Valley",
        ["Terraria"]             = "Terraria",
        ["Celeste"]              = "Celeste",
        ["HollowKnight"]         = "Hollow Knight",
        ["Hades"]                = "Hades",
        ["Hades2"]               = "Hades II",
        ["AmongUs"]              = "Among Us",
        ["Valheim"]              = "Valheim",
        ["RiskOfRain2"]          = "Risk of Rain 2",
        ["Factorio"]             = "Factorio",
        ["RimWorldWin64"]        = "RimWorld",
        ["Subnautica"]           = "Subnautica",
        ["SubnauticaBelowZero"]  = "Subnautica: Below Zero",
        ["DeepRockGalactic-Win64-Shipping"] = "Deep Rock Galactic",
        ["Satisfactory-Win64-Shipping"] = "Satisfactory",
        ["Dyson Sphere Program"] = "Dyson Sphere Program",
        ["tld"]                  = "The Long Dark",
        ["Don't Starve Together"] = "Don't Starve Together",
        ["SonicFrontiers"]       = "Sonic Frontiers",
        ["SonicGenerations"]     = "Sonic Generations",
        ["Cuphead"]              = "Cuphead",
        ["ori"]                  = "Ori and the Blind Forest",
        ["oriandthewillofthewisps-pc"] = "Ori and the Will of the Wisps",
        ["Sifu-Win64-Shipping"]  = "Sifu",
        ["Inscryption"]          = "Inscryption",
        ["SlayTheSpire"]         = "Slay the Spire",
        ["Noita"]                = "Noita",
        ["deadcells"]            = "Dead Cells",
        ["V Rising"]             = "V Rising",
        ["palworld"]             = "Palworld",
        ["Palworld-Win64-Shipping"] = "Palworld",
        ["Lethal Company"]       = "Lethal Company",
        ["LethalCompany"]        = "Lethal Company",
        ["Content Warning"]      = "Content Warning",
        ["Phasmophobia"]         = "Phasmophobia",
        ["SonsOfTheForest"]      = "Sons of the Forest",
        ["TheForest"]            = "The Forest",
        ["RustClient"]           = "Rust",

        // Multiplayer / massive
        ["ARK: Survival Evolved"] = "ARK: Survival Evolved",
        ["ArkAscended"]          = "ARK: Survival Ascended",
        ["ShooterGame"]          = "ARK: Survival Evolved",
        ["DayZ_x64"]             = "DayZ",
        ["EscapeFromTarkov"]     = "Escape from Tarkov",
        ["ConanSandbox-Win64-Shipping"] = "Conan Exiles",
        ["7DaysToDie"]           = "7 Days to Die",
        ["ProjectZomboid64"]     = "Project Zomboid",
        ["Enshrouded-Win64-Shipping"] = "Enshrouded",
        ["SCUM"]                 = "SCUM",
        ["Raft"]                 = "Raft",
        ["GreenHell"]            = "Green Hell",
        ["Icarus-Win64-Shipping"] = "Icarus",
        ["OnceHuman-Win64-Shipping"] = "Once Human",

        // MMO / online
        ["GuildWars2-64"]        = "Guild Wars 2",
        ["NewWorld"]             = "New World",
        ["lostark"]              = "Lost Ark",
        ["BlackDesert64"]        = "Black Desert Online",
        ["ESOx64"]               = "Elder Scrolls Online",
        ["PathOfExile"]          = "Path of Exile",
        ["PathOfExile_x64"]      = "Path of Exile",
        ["PathOfExile_x64Steam"] = "Path of Exile (Steam)",
        ["SOLO-Win64-Shipping"]  = "Swords of Legends Online",
        ["Destiny2"]             = "Destiny 2",
        ["Warframe.x64"]         = "Warframe",

        // Strategy
        ["Civ6"]                 = "Civilization VI",
        ["Civ6Sub"]              = "Civilization VI",
        ["Civ7"]                 = "Civilization VII",
        ["Stellaris"]            = "Stellaris",
        ["eu4"]                  = "Europa Universalis IV",
        ["hoi4"]                 = "Hearts of Iron IV",
        ["ck3"]                  = "Crusader Kings III",
        ["victoria3"]            = "Victoria 3",
        ["TotalWar"]             = "Total War",
        ["Warhammer3"]           = "Total War: Warhammer III",
        ["Warhammer2"]           = "Total War: Warhammer II",
        ["CitiesSkylines"]       = "Cities: Skylines",
        ["Cities2"]              = "Cities: Skylines II",
        ["PlanetsideAdvanced2"]  = "PlanetSide 2",
        ["anno1800"]             = "Anno 1800",
        ["XCom2"]                = "XCOM 2",
        ["PhoenixPoint"]         = "Phoenix Point",
        ["Humankind"]            = "Humankind",
        ["Northgard"]            = "Northgard",
        ["FrostPunk2-Win64-Shipping"] = "Frostpunk 2",

        // Sim/racing
        ["assettoCorsa"]         = "Assetto Corsa",
        ["acs"]                  = "Assetto Corsa Competizione",
        ["iRacingSim64DX11"]     = "iRacing",
        ["F1_24"]                = "F1 24",
        ["F1_23"]                = "F1 23",
        ["BeamNG.drive.x64"]     = "BeamNG.drive",
        ["SnowRunner"]           = "SnowRunner",
        ["Wrackfestx64"]         = "Wreckfest",
        ["Crew Motorfest"]       = "The Crew Motorfest",
        ["NFS-Unbound"]          = "Need for Speed Unbound",
        ["Dirt Rally 2.0"]       = "DiRT Rally 2.0",
        ["WRC"]                  = "WRC",

        // Horror / immersive
        ["TheOutlast2"]          = "Outlast 2",
        ["AlanWake2"]            = "Alan Wake 2",
        ["SilentHill2-Win64-Shipping"] = "Silent Hill 2",
        ["SOMA"]                 = "SOMA",
        ["Amnesia Rebirth"]      = "Amnesia: Rebirth",

        // Tactical
        ["insurgency_sandstorm_x64"] = "Insurgency: Sandstorm",
        ["SquadGame-Win64-Shipping"] = "Squad",
        ["HellLetLoose-Win64-Shipping"] = "Hell Let Loose",
        ["Arma3_x64"]            = "Arma 3",
        ["EasyAntiCheat_EOS"]    = "EasyAntiCheat Game",

        // Battle royale / shooters
        ["PUBG-Win64-Shipping"]  = "PUBG: Battlegrounds",
        ["TslGame"]              = "PUBG: Battlegrounds",
        ["Enlisted"]             = "Enlisted",
        ["WarThunder"]           = "War Thunder",
        ["PioneerGame"]          = "ARC Raiders",
        ["WorldOfTanks"]         = "World of Tanks",
        ["ReadyOrNot-Win64-Shipping"] = "Ready or Not",
        ["Remnant2-Win64-Shipping"] = "Remnant 2",
        ["DRG-Win64-Shipping"]   = "Deep Rock Galactic",
        ["Payday3-Win64-Shipping"] = "Payday 3",
        ["Hunt"]                 = "Hunt: Showdown",
        ["Borderlands3"]         = "Borderlands 3",
        ["Wonderlands"]          = "Tiny Tina's Wonderlands",
        ["DeltaForce-Win64-Shipping"] = "Delta Force",

        // Fighting games
        ["MortalKombat1-Win64-Shipping"] = "Mortal Kombat 1",
        ["GGST-Win64-Shipping"]  = "Guilty Gear -Strive-",
        ["GranblueFantasy"]      = "Granblue Fantasy Versus: Rising",
        ["DBFZ"]                 = "Dragon Ball FighterZ",

        // Co-op / puzzle
        ["LittleNightmares2"]    = "Little Nightmares II",
        ["ItTakesTwo"]           = "It Takes Two",
        ["AWayOut"]              = "A Way Out",

        // Action RPG (Chinese AAA)
        ["Lies of P"]            = "Lies of P",
        ["LOP-Win64-Shipping"]   = "Lies of P",
        ["StellarBlade-Win64-Shipping"] = "Stellar Blade",
        ["WukongB-Win64-Shipping"] = "Black Myth: Wukong",
        ["b1-Win64-Shipping"]    = "Black Myth: Wukong",
        ["PalServer-Win64-Shipping"] = "Palworld Server",

        // Sim/management
        ["PlanetCoaster2"]       = "Planet Coaster 2",
        ["PlanetZoo"]            = "Planet Zoo",
        ["Prison Architect64"]   = "Prison Architect",
        ["Timberborn"]           = "Timberborn",
        ["Manor Lords"]          = "Manor Lords",
        ["ManorLords-Win64-Shipping"] = "Manor Lords",

        // Battle royale / arena
        ["Spellbreak-Win64-Shipping"] = "Spellbreak",
        ["FallGuys_client_game"] = "Fall Guys",
        ["FallGuys_client"]      = "Fall Guys",
        ["TheFinalsPlaytest-Win64-Shipping"] = "The Finals",
        ["TheFinals-Win64-Shipping"] = "The Finals",
        ["MultiVersus-Win64-Shipping"] = "MultiVersus",
        ["Naraka-Win64-Shipping"] = "Naraka: Bladepoint",
        ["MarvelRivals-Win64-Shipping"] = "Marvel Rivals",
        ["Back4Blood-Win64-Shipping"] = "Back 4 Blood",
        ["Warhammer Vermintide 2"] = "Vermintide 2",
        ["Darktide-Win64-Shipping"] = "Warhammer 40K: Darktide",
        ["GTFO"]                 = "GTFO",
        ["Barotrauma"]           = "Barotrauma",

        // Indie / puzzle / platformer
        ["Control_DX12"]         = "Control",
        ["Deathloop"]            = "Deathloop",
        ["HiFiRush-Win64-Shipping"] = "Hi-Fi Rush",
        ["DyingLightGame_x64_rwdi"] = "Dying Light 2",
        ["Hogwarts Legacy"]      = "Hogwarts Legacy",
        ["HogwartsLegacy"]       = "Hogwarts Legacy",
        ["DOOM Eternal"]         = "DOOM Eternal",
        ["DOOMEternalx64vk"]     = "DOOM Eternal",
        ["rage2"]                = "Rage 2",
        ["Prey-Win64-Shipping"]  = "Prey",
        ["Dishonored2"]          = "Dishonored 2",
        ["Wolfenstein2_TNC_x64vk"] = "Wolfenstein II",
        ["JurassicWorldEvolution2"] = "Jurassic World Evolution 2",
        ["TombRaider"]           = "Tomb Raider",
        ["SOTTR"]                = "Shadow of the Tomb Raider",
        ["ROTTR"]                = "Rise of the Tomb Raider",
        ["DetroitBecomeHuman"]   = "Detroit: Become Human",
        ["HeavyRain"]            = "Heavy Rain",
        ["BeyondTwoSouls"]       = "Beyond Two Souls",
        ["TheCallistoProtocol-Win64-Shipping"] = "The Callisto Protocol",
        ["Atomic Heart"]         = "Atomic Heart",
        ["AtomicHeart-Win64-Shipping"] = "Atomic Heart",
        ["SpaceMarine2-Win64-Shipping"] = "Warhammer 40K: Space Marine 2",
        ["Metro Exodus"]         = "Metro Exodus",
        ["MetroExodus"]          = "Metro Exodus",
        ["DeathStranding"]       = "Death Stranding",
        ["ds"]                   = "Death Stranding",
        ["SniperElite5-Win64-Shipping"] = "Sniper Elite 5",
        ["BeatSaber"]            = "Beat Saber",
        ["BONEWORKS"]            = "Boneworks",
        ["Pico Park"]            = "Pico Park",
        ["EvilDead-Win64-Shipping"] = "Evil Dead: The Game",
        ["Wuthering Waves"]      = "Wuthering Waves",
        ["GenshinImpact"]        = "Genshin Impact",
        ["ZenlessZoneZero"]      = "Zenless Zone Zero",
        ["HonkaiStarRail"]       = "Honkai: Star Rail",
        ["NARUTO x BORUTO Ultimate Ninja STORM CONNECTIONS"] = "Naruto x Boruto",
        ["Persona5Royal"]        = "Persona 5 Royal",
        ["Persona3Reload-Win64-Shipping"] = "Persona 3 Reload",
        ["Wo Long"]              = "Wo Long: Fallen Dynasty",
        ["Nioh2"]                = "Nioh 2",
        ["Remnant-Win64-Shipping"] = "Remnant: From the Ashes",
        ["Outriders-Win64-Shipping"] = "Outriders",
        ["Warzone"]              = "Call of Duty: Warzone",
        ["DarkAndDarker-Win64-Shipping"] = "Dark and Darker",
        ["Predecessor-Win64-Shipping"] = "Predecessor",
        ["Smite2-Win64-Shipping"]  = "Smite 2",
        ["Deadlock-Win64-Shipping"] = "Deadlock",
        ["FragPunk-Win64-Shipping"] = "FragPunk",

        // Single-player story
        ["Clair Obscur-Win64-Shipping"] = "Clair Obscur: Expedition 33",
        ["Avowed-Win64-Shipping"]  = "Avowed",
        ["Civilization VII"]        = "Civilization VII",
        ["InZOI-Win64-Shipping"]    = "inZOI",
        ["Satisfactory"]            = "Satisfactory",
        ["KingdomCome2-Win64-Shipping"] = "Kingdom Come: Deliverance II",
        ["SplitFiction-Win64-Shipping"] = "Split Fiction",
        ["Doom The Dark Ages"]      = "DOOM: The Dark Ages",
        ["Assassin's Creed Shadows"] = "Assassin's Creed Shadows",
        ["TES6"]                    = "The Elder Scrolls VI"
    };

    /// <summary>
    /// Typical install root segments, matched case-insensitively against the
    /// executable path.
    /// </summary>
    private static readonly string[] GameDirectoryPatterns = new[]
    {
        @"\steamapps\common\",
        @"\Epic Games\",
        @"\Ubisoft\Ubisoft Game Launcher\games\",
        @"\EA Games\",
        @"\GOG Galaxy\Games\",
        @"\XboxGames\",
        @"\Riot Games\",
        @"\Battle.net\",
        @"\Blizzard Entertainment\",
        @"\Rockstar Games\",
        @"\Amazon Games\",
        @"\itch\apps\"
    };

    /// <summary>
    /// Compute a score for how likely this process is to be a real game.
    /// Higher means more likely.
    /// </summary>
    public static int ScoreProcess(string processName, string exePath, bool hasMainWindow, long workingSetBytes)
    {
        // The score starts at zero and every check below adds its weight with no early return, so
        // the weights stack and the result lies between 0 and 210. The sums are not unique. A
        // known name alone gives 100, the same as library path plus large working set (80 + 20).
        // Known name plus window gives 110, the same as path plus memory plus window (80 + 20 +
        // 10). Callers sorting on this value can therefore see ties between very different
        // evidence.
        var score = 0;

        // KnownGames is queried with exact-key Dictionary lookup, so it stays
        // case-insensitive by design — process names from Win32 / WinRT / WMI
        // come back in mixed casing depending on the path used to enumerate.
#pragma warning disable CA1862
        if (KnownGames.ContainsKey(processName))
            score += 100;
#pragma warning restore CA1862

        // The IsNullOrEmpty guard is needed because IsInGameDirectory calls Contains on the path
        // directly, and a null path would throw there. An empty or missing path simply adds
        // nothing. For example, a process whose path could not be read still earns its name,
        // memory and window points and just loses these 80.
        if (!string.IsNullOrEmpty(exePath) && IsInGameDirectory(exePath))
            score += 80;

        // The threshold is 500 × 1024 × 1024 = 524,288,000 bytes, computed as long because of the
        // L suffix. The comparison is strict, so a process at exactly 524,288,000 bytes gets
        // nothing. One at 600 MB (629,145,600 bytes) gets the 20. Zero or negative values never
        // qualify.
        if (workingSetBytes > 500L * 1024 * 1024)   // 500 MB
            score += 20;

        // This is the smallest weight, so it mostly breaks ties among otherwise equal processes.
        // For example, two unknown processes outside any library with modest memory score 10 and 0
        // depending only on this flag. It can never lift an unknown process past one with a known
        // name (at most 20 + 10 = 30 against 100).
        if (hasMainWindow)
            score += 10;

        // The raw sum is returned with no scaling, so the weights above are the whole ranking
        // rule. Worked example: process name "CS2" matches the key "cs2" ignoring case (+100). The
        // path "D:\Games\steamapps\common\Counter-Strike Global Offensive\game\bin\win64\cs2.exe"
        // contains "\steamapps\common\" (+80). A 2 GB working set adds 20 and a main window adds
        // 10, for the maximum of 210. A name passed with an ".exe" suffix would miss the table,
        // because no key ends that way.
        return score;
    }

    /// <summary>
    /// This method is public and can be called on its own. It has no null check, so a null exePath
    /// throws from the Contains call instead of returning false. Only ScoreProcess screens out null
    /// before calling it. A match is a plain substring test anywhere in the path, not a check of
    /// the path's start or of the final directory.
    /// </summary>
    public static bool IsInGameDirectory(string exePath)
    {
        // Each marker begins and ends with a backslash, so it only matches whole path segments.
        // "C:\MyEpic Games\x.exe" fails "\Epic Games\" because the character before "Epic" is not
        // a separator. Paths written with forward slashes match nothing. Case is ignored, so
        // "C:\PROGRAM FILES\STEAMAPPS\COMMON\..." matches. The loop returns on the first hit, so
        // marker order changes only how soon it stops, never the result.
        foreach (var marker in GameDirectoryPatterns)
            if (exePath.Contains(marker, StringComparison.OrdinalIgnoreCase)) return true;
        // False is returned when no marker occurs in the path. This includes the empty string,
        // since every marker is non-empty and cannot be found inside it. It also includes games
        // installed in custom folders that do not repeat a launcher's directory layout.
        return false;
    }

    /// <summary>
    /// Returns a friendly display name for a known process, or null if not in the table.
    /// </summary>
    public static string? GetKnownDisplayName(string processName) =>
        KnownGames.TryGetValue(processName, out var name) ? name : null;
}
