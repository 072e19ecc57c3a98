using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CyreRex.Components;
using CyreRex.Options;
using CyreRex.Streaming;
using CyreRex.Streaming.Services;
using CyreRex.Streaming.VotePool.VoteConfigurations;
using CyreRex.Utilities;

namespace CyreRex
{
    /// <summary>
    /// The mod's console group "cyrerex": switches the on/off options, sets the tuning values of
    /// Options and prints help. The options are applied once when this is created.
    /// </summary>
    public class ConsoleOptions
    {
        /// <summary>
        /// Where a hallowed enemy's bullets get the speed multiplier, for the enemies listed in
        /// the ExtraEnemyBulletSpeedAlterationLocations data file.
        /// </summary>
        public enum ExtraBulletSpeedAlterationLocation
        {
            BulletBankOnBulletSpawned_Bullet_Speed,
            BulletBankOnBulletSpawned_Bullet_TimeScale,
            BulletBankOnBulletSpawned_Projectile_Speed,
            BulletBank_ProjectileData_Speed
        }

        public ModOptions Options = new ModOptions();

        /// <summary>
        /// Console name and ModOptions field of each tuning value: the floats under the names
        /// ModOptions.Validate reports, then the enum fields that no option object covers.
        /// </summary>
        private static readonly string[,] TuningValues =
        {
            { "hallowed-enemy-movement-speed-scale" , "HallowedMovementSpeedMultiplier"     },
            { "hallowed-enemy-other-speed-scale"    , "HallowedOtherSpeedMultiplier"        },
            { "hallowed-enemy-health-multiplier"    , "HallowedHealthMultiplier"            },
            { "hallowed-boss-movement-speed-scale"  , "HallowedBossMovementSpeedMultiplier" },
            { "hallowed-boss-other-speed-scale"     , "HallowedBossOtherSpeedMultiplier"    },
            { "hallowed-boss-health-multiplier"     , "HallowedBossHealthMultiplier"        },
            { "curse-super-chance"                  , "CurseSuperChance"                    },
            { "hallow-super-chance"                 , "HallowSuperChance"                   },
            { "curse-super-threshold"               , "CurseSuperThreshold"                 },
            { "hallow-super-threshold"              , "HallowSuperThreshold"                },
            { "allow-super-chances"                 , "AllowSuperChances"                   },
            { "all-cursed"                          , "AllCursed"                           },
            { "allow-hallow"                        , "AllowHallow"                         },
            { "all-hallowed"                        , "AllHallowed"                         },
            { "component-aiactor-jam-hallow"        , "ComponentAIActorJamHallow"           },
        };

        /// <summary>
        /// The shared on/off option objects of ModOptions, by console name, in declaration order.
        /// </summary>
        private readonly Dictionary<string, AOption> OptionsByName = new Dictionary<string, AOption>();

        /// <summary>
        /// Enemy GUID to the places its bullets are sped up when hallowed; an enemy not listed has
        /// none.
        /// </summary>
        private readonly Dictionary<string, List<ExtraBulletSpeedAlterationLocation>> ExtraBulletSpeedAlterationLocations;

        public ConsoleOptions()
        {
            foreach (FieldInfo fi in typeof(ModOptions).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (fi.GetValue(null) is AOption option) OptionsByName[option.GetOptionName()] = option;
            }

            ExtraBulletSpeedAlterationLocations = CyreRexMain.Instance?.ResourceLoader?.GetTextObject<Dictionary<string, List<ExtraBulletSpeedAlterationLocation>>>("hallowed:ExtraEnemyBulletSpeedAlterationLocations");
            if (ExtraBulletSpeedAlterationLocations == null)
            {
                Console.WriteLine("CyreRex.ConsoleOptions(): The extra enemy bullet speed alteration locations could not be loaded! No enemy will have any.");
                ExtraBulletSpeedAlterationLocations = new Dictionary<string, List<ExtraBulletSpeedAlterationLocation>>();
            }

            // A line whose first word is no unit's name reaches the group's own action.
            ConsoleCommandGroup group = ETGModConsole.Commands.AddGroup("cyrerex", Unknown);
            group.AddUnit("help", Help);
            group.AddUnit("twitch-connect", TwitchConnect).AddUnit("twitch-disconnect", TwitchDisconnect);
            group.AddUnit("vote-on-chest-and-boss-drops", VoteOnChestAndBossDropsCommand);
            foreach (AOption option in OptionsByName.Values) group.AddUnit(option.GetOptionName(), option.ExecuteFromCommand);
            for (int i = 0; i < TuningValues.GetLength(0); i++)
            {
                int index = i;
                group.AddUnit(TuningValues[index, 0], args => SetTuningValue(index, args));
            }

            Options.ValidateAndSetExternals();
        }

        public bool IsExtraEnemyBulletSpeedAlterationLocation(string enemyGuid, ExtraBulletSpeedAlterationLocation location)
        {
            return enemyGuid != null && ExtraBulletSpeedAlterationLocations.TryGetValue(enemyGuid, out List<ExtraBulletSpeedAlterationLocation> locations) && locations.Contains(location);
        }

        private static void Log(string msg) { ETGModConsole.Log(msg, false); }

        private void Unknown(string[] args)
        {
            if (args == null || args.Length == 0) Log("Usage: cyrerex <option-name> <value>, cyrerex help [option-name]");
            else Log("Error: Unknown option '" + args[0] + "'! Type 'cyrerex help' for the list.");
        }

        private void Help(string[] args)
        {
            if (args != null && args.Length > 0)
            {
                int index = TuningIndex(args[0]);
                if (OptionsByName.TryGetValue(args[0], out AOption option)) option.HelpFromCommand(args.Skip(1).ToArray());
                else if (index >= 0) Log("'" + args[0] + "': ModOptions." + TuningValues[index, 1] + ", current value: " + TuningField(index).GetValue(Options));
                else Unknown(args);
                return;
            }
            Log("Usage: cyrerex <option-name> <value>, cyrerex help [option-name]");
            foreach (AOption option in OptionsByName.Values)
            {
                Log("'" + option.GetOptionName() + "': " + option.GetOptionDescriptionBasic() + " Current value: " + option.GetValue());
            }
            for (int i = 0; i < TuningValues.GetLength(0); i++)
            {
                FieldInfo field = TuningField(i);
                Log("'" + TuningValues[i, 0] + "': " + (field.FieldType.IsEnum ? string.Join("/", Enum.GetNames(field.FieldType)) : "number") + ", current value: " + field.GetValue(Options));
            }
        }

        /// <summary>
        /// A value that does not convert to the field's type leaves the field as it was. After a
        /// change, Validate resets out-of-range values and says so on the console; the options are
        /// not set again, so options switched by command stay as they are.
        /// </summary>
        private void SetTuningValue(int index, string[] args)
        {
            string name = TuningValues[index, 0];
            FieldInfo field = TuningField(index);
            if (args == null || args.Length == 0) { Log("Error: No values specified!"); return; }
            if (args.Length > 1) { Log("Error: Too many values specified!"); return; }
            if (!args[0].TryConvertToType(field.FieldType, out object value) || (field.FieldType.IsEnum && !Enum.IsDefined(field.FieldType, value)))
            {
                Log("Error: Bad value specified! '" + name + "' stays: " + field.GetValue(Options));
                return;
            }
            field.SetValue(Options, value);
            Options.Validate(true);
            if (field.Name == "ComponentAIActorJamHallow") AIActor_JamHallow.EnableDisableComponent(Options.ComponentAIActorJamHallow);
            Log("'" + name + "' set to: " + field.GetValue(Options));
        }

        /// <summary>
        /// Connects to the channel's chat and registers it with the stream hub (made on first use);
        /// a second connect replaces and closes the first. A channel without '#' gets one.
        /// </summary>
        private void TwitchConnect(string[] args)
        {
            if (args == null || args.Length != 3) { Log("Usage: cyrerex twitch-connect <username> <oauth-token> <channel>"); return; }
            string channel = args[2].StartsWith("#") ? args[2] : "#" + args[2];
            try { StreamIntegration.GetInstance().RegisterChatIntegrator(new TwitchIntegration(args[0], args[1], channel)); }
            catch (Exception e) { Log("Error: Could not connect to Twitch chat: " + e.Message); return; }
            Log("Connected to Twitch chat as '" + args[0] + "', joining '" + channel + "'.");
        }

        private void TwitchDisconnect(string[] args)
        {
            if (args != null && args.Length != 0) { Log("Usage: cyrerex twitch-disconnect"); return; }
            AStreamChatIntegrator twitch = StreamIntegration.GetInstance().GetChatIntegrator(ChatService.Twitch);
            if (twitch == null) { Log("Error: Not connected to Twitch chat!"); return; }
            StreamIntegration.GetInstance().DeregisterChatIntegrator(twitch);
            Log("Disconnected from Twitch chat.");
        }

        /// <summary>
        /// Switches chat voting on chest and boss drops: on starts the "drop" pool, off closes it.
        /// </summary>
        private void VoteOnChestAndBossDropsCommand(string[] args)
        {
            if (args == null || args.Length != 1 || !args[0].TryToEnum(out ModOptions.EnableOption value)) { Log("Usage: cyrerex vote-on-chest-and-boss-drops on|off"); return; }
            VoteOnChestAndBossDrops.SetEnabled(value);
            Log("'vote-on-chest-and-boss-drops' set to: " + VoteOnChestAndBossDrops.GetEnabled());
        }

        private static FieldInfo TuningField(int index) { return typeof(ModOptions).GetField(TuningValues[index, 1]); }

        private static int TuningIndex(string name)
        {
            for (int i = 0; i < TuningValues.GetLength(0); i++) if (TuningValues[i, 0] == name) return i;
            return -1;
        }
    }
}
