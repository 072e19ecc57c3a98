/*
 * Holds the mod's user-settable options: two-state switches, four-state force switches and float
 * tuning values, each with its default set in its initializer. Validate repairs floats that leave
 * their allowed ranges by resetting them to fixed fallbacks, logging each reset to standard output
 * and optionally to the in-game console. SetExternals pushes each enable switch into one of the
 * static feature objects or into a component's static toggle. ValidateAndSetExternals runs both in
 * that order. The feature objects are static, so every ModOptions instance and clone drives the
 * same shared set.
 */
using System;
using CyreRex.Options.EnableDisableOptions;
namespace CyreRex
{
    public class ModOptions
    {
        /// <summary>
        /// Off is the first member and therefore the zero value, though every field of this type
        /// here has an explicit initializer.
        /// </summary>
        public enum EnableOption
        {
            Off,
            On
        }

        /// <summary>
        /// Members are numbered 0 to 3 in the listed order, so ForceOff is the zero value and
        /// ForceOn the highest.
        /// </summary>
        public enum ForceEnableOption
        {
            ForceOff,
            Off,
            On,
            ForceOn
        }

        /// <summary>
        /// MemberwiseClone copies each instance field, and all of them are enums or floats, so the
        /// copy can be edited or validated without touching the original. The static feature
        /// instances are not part of the copy and stay shared.
        /// </summary>
        public ModOptions Clone()
        {
            return (ModOptions)this.MemberwiseClone();
        }

        /// <summary>
        /// Each check takes its field by ref and overwrites it only when the check fails, so valid
        /// values are kept exactly. Example: HallowedHealthMultiplier = 0 fails the positive test
        /// and becomes 1.0; CurseSuperChance = 1.5 lies outside 0 to 1 and becomes 1.0;
        /// HallowSuperThreshold = 10 is not strictly above 10 and becomes 20, while 10.5 is kept.
        /// </summary>
        public void Validate(bool also_print_to_console = false)
        {
            ValidationSettings settings;
            // Assigning the struct's only field makes the local definitely assigned, which C#
            // requires before it can be passed by ref below.
            settings.also_print_to_console = also_print_to_console;
            // The two string arguments are the name shown in the standard output message and the
            // option name shown in the in-game console message; they only affect logging.
            ResetIfNotPositive(ref HallowedMovementSpeedMultiplier    , 1.0f, "HallowedMovementSpeedMultiplier"    , "hallowed-enemy-movement-speed-scale"        , ref settings);
            ResetIfNotPositive(ref HallowedOtherSpeedMultiplier       , 1.0f, "HallowedEverythingSpeedMultiplier"  , "hallowed-enemy-other-speed-scale"           , ref settings);
            ResetIfNotPositive(ref HallowedHealthMultiplier           , 1.0f, "HallowedHealthMultiplier"           , "hallowed-enemy-health-multiplier"           , ref settings);
            ResetIfNotPositive(ref HallowedBossMovementSpeedMultiplier, 1.0f, "HallowedBossMovementSpeedMultiplier", "hallowed-boss-movement-speed-scale"          , ref settings);
            ResetIfNotPositive(ref HallowedBossOtherSpeedMultiplier   , 1.0f, "HallowedBossEverythingSpeedMultiplier", "hallowed-boss-other-speed-scale"           , ref settings);
            ResetIfNotPositive(ref HallowedBossHealthMultiplier       , 1.0f, "HallowedBossHealthMultiplier"       , "hallowed-boss-health-multiplier"            , ref settings);
            ResetIfNotUnitRange(ref CurseSuperChance                  , 1.0f, "CurseSuperChance"                   , "curse-super-chance"                         , ref settings);
            ResetIfNotUnitRange(ref HallowSuperChance                 , 1.0f, "HallowSuperChance"                  , "hallow-super-chance"                        , ref settings);
            ResetIfNotGreater(ref CurseSuperThreshold                 , 10.0f, 20.0f, "CurseSuperThreshold"        , "curse-super-threshold"                      , ref settings);
            ResetIfNotGreater(ref HallowSuperThreshold                , 10.0f, 20.0f, "HallowSuperThreshold"       , "hallow-super-threshold"                     , ref settings);
        }
        /// <summary>
        /// Passes each enable switch to its matching static feature object through SetEnableState;
        /// the float options play no part here. Because the targets are static, calling this on any
        /// instance, a clone included, changes state shared by the whole mod.
        /// </summary>
        public void SetExternals()
        {
            SkusketSpinAttackAtHighSpeed_Instance             .SetEnableState(FixSkusketSpinAttackAtHighSpeed            );
            GunjurerSpinAttackAtHighSpeed_Instance            .SetEnableState(FixGunjurerSpinAttackAtHighSpeed           );
            EnemyLasersAtHighSpeed_Instance                   .SetEnableState(FixEnemyLasersAtHighSpeed                  );
            ChangeUiNotificationDontPruneQueue_Instance       .SetEnableState(UiNotificationDontPruneQueue           );
            ChangeUiNotificationPreventClearing_Instance      .SetEnableState(UiNotificationPreventHiding                );
            FixMtgSpawnChestsLootTables_Instance              .SetEnableState(FixMtgSpawnChestsLootTables                );
            NetIrc2Modifications_Instance                     .SetEnableState(AlterNetIrc2Modifications                  );
            ChangeTransmogrifications_Instance                .SetEnableState(ChangeTransmogrifications                  );
            FixChestTeleporterChestTypes_Instance             .SetEnableState(FixChestTeleporterChestTypes               );
            FixChestTeleporterLostChests_Instance             .SetEnableState(FixChestTeleporterLostChests               );
            FixChestTeleporterLoseChestsOnDrop_Instance       .SetEnableState(FixChestTeleporterLoseChestsOnDrop         );
            FixSuperhotWatchTimeReset_Instance                .SetEnableState(FixSuperhotWatchTimeReset                  );
            IncreaseBubbleBlasterBulletsOnScreen_Instance     .SetEnableState(IncreaseBubbleBlasterBulletsOnScreen       );
            FixGlitchBossesRewardingOnlyGuns_Instance         .SetEnableState(FixGlitchBossesRewardingOnlyGuns           );
            ChangeBossRewardItemVsGunChance_Instance          .SetEnableState(ChangeBossRewardItemVsGunChance            );
            ChangeCostOfBlessedMode_Instance                  .SetEnableState(ChangeCostOfBlessedMode                    );
            EnableNewItems_Instance                           .SetEnableState(EnableNewItems                             );
            ChangeChanceBullets_Instance                      .SetEnableState(ChangeChanceBullets                        );
            ClearBufferedInputOnShieldOfTheMaidenUse_Instance .SetEnableState(ClearBufferedInputOnShieldOfTheMaidenUse   );
            AutofireBeamsInBlessedMode_Instance               .SetEnableState(AutofireBeamsInBlessedMode                 );
            AllowTurboGunReloadBonusOnAttack_Instance         .SetEnableState(AllowTurboGunReloadBonusOnAttack           );
            PreventBabyGoodMimicBulletsChallengeModifiers_Instance.SetEnableState(PreventBabyGoodMimicBulletsChallengeModifiers );
            AddSuperBossRush_Instance                         .SetEnableState(AddSuperBossRush                           );
            // This switch goes to a static EnableDisableComponent method on the component type
            // instead of to a static instance declared in this class.
            CyreRex.Components.AIActor_JamHallow                     .EnableDisableComponent(         ComponentAIActorJamHallow     );
        }
        /// <summary>
        /// Validation runs first, so out-of-range floats are already reset when the switches are
        /// applied.
        /// </summary>
        public void ValidateAndSetExternals(bool also_print_to_console = false)
            { Validate(also_print_to_console); SetExternals(); }

        // default options
        public EnableOption                         AllowSuperChances                                                     = EnableOption.On;
        /// <summary>
        /// AllCursed and AllHallowed use the four-state type and default to On, the third member,
        /// rather than to either Force value.
        /// </summary>
        public ForceEnableOption                    AllCursed                                                             = ForceEnableOption.On;
        public EnableOption                         AllowHallow                                                           = EnableOption.On;
        public ForceEnableOption                    AllHallowed                                                           = ForceEnableOption.On;
        /// <summary>
        /// Super thresholds must stay strictly above 10; an invalid one is reset to 20, which
        /// matches the default.
        /// </summary>
        public float                                CurseSuperThreshold                                                   = 20.0f;
        /// <summary>
        /// Super chances must lie within 0 to 1 inclusive; an invalid one is reset to 1.0, the
        /// default.
        /// </summary>
        public float                                CurseSuperChance                                                      = 1.0f;
        public float                                HallowSuperThreshold                                                  = 20.0f;
        public float                                HallowSuperChance                                                     = 1.0f;
        /// <summary>
        /// Hallowed multipliers must be strictly positive, but the fallback on reset is 1.0 rather
        /// than these defaults: a movement multiplier set to -2 becomes 1.0, not 1.75.
        /// </summary>
        public float                                HallowedMovementSpeedMultiplier                                       = 1.75f; 
        public float                                HallowedOtherSpeedMultiplier                                          = 1.75f; 
        public float                                HallowedHealthMultiplier                                              = 0.6f;  
        /// <summary>
        /// Boss multipliers follow the same rule with the same 1.0 fallback, so an invalid boss
        /// health multiplier becomes 1.0, not 0.8.
        /// </summary>
        public float                                HallowedBossMovementSpeedMultiplier                                   = 1.3f;  
        public float                                HallowedBossOtherSpeedMultiplier                                      = 1.3f;  
        public float                                HallowedBossHealthMultiplier                                          = 0.8f;  
        /// <summary>
        /// Each switch from here down reaches its feature object, or in the last case its
        /// component, only when SetExternals runs.
        /// </summary>
        public EnableOption                         FixSkusketSpinAttackAtHighSpeed                                       = EnableOption.On;
        public EnableOption                         FixGunjurerSpinAttackAtHighSpeed                                      = EnableOption.On;
        public EnableOption                         FixEnemyLasersAtHighSpeed                                             = EnableOption.On;
        /// <summary>
        /// These two notification switches are the only enable switches that default to Off; every
        /// other one defaults to On.
        /// </summary>
        public EnableOption                         UiNotificationDontPruneQueue                                      = EnableOption.Off;
        public EnableOption                         UiNotificationPreventHiding                                       = EnableOption.Off;
        public EnableOption                         FixMtgSpawnChestsLootTables                                           = EnableOption.On;
        public EnableOption                         AlterNetIrc2Modifications                                             = EnableOption.On;
        public EnableOption                         ChangeTransmogrifications                                             = EnableOption.On;
        public EnableOption                         FixChestTeleporterLostChests                                          = EnableOption.On;
        public EnableOption                         FixChestTeleporterChestTypes                                          = EnableOption.On;
        public EnableOption                         FixChestTeleporterLoseChestsOnDrop                                    = EnableOption.On;
        public EnableOption                         FixSuperhotWatchTimeReset                                             = EnableOption.On;
        public EnableOption                         IncreaseBubbleBlasterBulletsOnScreen                                  = EnableOption.On;
        public EnableOption                         FixGlitchBossesRewardingOnlyGuns                                      = EnableOption.On;
        public EnableOption                         ChangeBossRewardItemVsGunChance                                       = EnableOption.On;
        public EnableOption                         ChangeCostOfBlessedMode                                               = EnableOption.On;
        public EnableOption                         EnableNewItems                                                        = EnableOption.On;
        public EnableOption                         ChangeChanceBullets                                                   = EnableOption.On;            
        public EnableOption                         ClearBufferedInputOnShieldOfTheMaidenUse                              = EnableOption.On;            
        public EnableOption                         AutofireBeamsInBlessedMode                                            = EnableOption.On;            
        public EnableOption                         AllowTurboGunReloadBonusOnAttack                                      = EnableOption.On;            
        public EnableOption                         PreventBabyGoodMimicBulletsChallengeModifiers                         = EnableOption.On;            
        public EnableOption                         AddSuperBossRush                                                      = EnableOption.On;  
        /// <summary>
        /// Forwarded through the component's static toggle rather than through a feature instance.
        /// </summary>
        public EnableOption                         ComponentAIActorJamHallow                                                     = EnableOption.On;  

        /// <summary>
        /// Static initializers create each feature object once, before the class is first used, so
        /// these objects outlive any ModOptions instance and are shared by all of them.
        /// </summary>
        public static SkusketSpinAttackAtHighSpeed              SkusketSpinAttackAtHighSpeed_Instance                       = new SkusketSpinAttackAtHighSpeed             ();
        public static GunjurerSpinAttackAtHighSpeed             GunjurerSpinAttackAtHighSpeed_Instance                      = new GunjurerSpinAttackAtHighSpeed            ();
        public static EnemyLasersAtHighSpeed                    EnemyLasersAtHighSpeed_Instance                             = new EnemyLasersAtHighSpeed                   ();
        public static ChangeUiNotificationDontPruneQueue            ChangeUiNotificationDontPruneQueue_Instance                 = new ChangeUiNotificationDontPruneQueue       ();
        public static ChangeUiNotificationPreventClearing           ChangeUiNotificationPreventClearing_Instance                = new ChangeUiNotificationPreventClearing      ();
        public static FixMtgSpawnChestsLootTables               FixMtgSpawnChestsLootTables_Instance                        = new FixMtgSpawnChestsLootTables               ();
        public static NetIrc2Modifications                      NetIrc2Modifications_Instance                               = new NetIrc2Modifications                     ();
        public static ChangeTransmogrifications                 ChangeTransmogrifications_Instance                          = new ChangeTransmogrifications                ();
        public static FixChestTeleporterChestTypes              FixChestTeleporterChestTypes_Instance                       = new FixChestTeleporterChestTypes             ();
        public static FixChestTeleporterLostChests              FixChestTeleporterLostChests_Instance                       = new FixChestTeleporterLostChests             ();
        public static FixChestTeleporterLoseChestsOnDrop        FixChestTeleporterLoseChestsOnDrop_Instance                 = new FixChestTeleporterLoseChestsOnDrop       ();
        public static FixSuperhotWatchTimeReset                 FixSuperhotWatchTimeReset_Instance                          = new FixSuperhotWatchTimeReset                ();
        public static IncreaseBubbleBlasterBulletsOnScreen      IncreaseBubbleBlasterBulletsOnScreen_Instance               = new IncreaseBubbleBlasterBulletsOnScreen     ();
        public static FixGlitchBossesRewardingOnlyGuns          FixGlitchBossesRewardingOnlyGuns_Instance                   = new FixGlitchBossesRewardingOnlyGuns         ();
        public static ChangeBossRewardItemVsGunChance           ChangeBossRewardItemVsGunChance_Instance                    = new ChangeBossRewardItemVsGunChance          ();
        public static ChangeCostOfBlessedMode                   ChangeCostOfBlessedMode_Instance                            = new ChangeCostOfBlessedMode                  ();
        public static ChangeChanceBullets                       ChangeChanceBullets_Instance                                = new ChangeChanceBullets                      ();
        public static EnableNewItems                            EnableNewItems_Instance                                     = new EnableNewItems                           ();
        public static ClearBufferedInputOnShieldOfTheMaidenUse  ClearBufferedInputOnShieldOfTheMaidenUse_Instance           = new ClearBufferedInputOnShieldOfTheMaidenUse ();
        public static AutofireBeamsInBlessedMode                AutofireBeamsInBlessedMode_Instance                         = new AutofireBeamsInBlessedMode               ();
        public static AllowTurboGunReloadBonusOnAttack          AllowTurboGunReloadBonusOnAttack_Instance                   = new AllowTurboGunReloadBonusOnAttack         ();
        public static PreventBabyGoodMimicBulletsChallengeModifiers PreventBabyGoodMimicBulletsChallengeModifiers_Instance  = new PreventBabyGoodMimicBulletsChallengeModifiers();
        public static AddSuperBossRush                          AddSuperBossRush_Instance                                   = new AddSuperBossRush                         ();

        /// <summary>
        /// The test is written as !(x &lt; p) so that NaN, which fails every comparison, is reset
        /// too. Example: x = 10 and p = 10 gives 10 &lt; 10 false, so p takes the reset value,
        /// while p = 12 passes. On failure the standard output line is always written, and the
        /// console log only when settings ask for it.
        /// </summary>
        private static void ResetIfNotGreater(ref float p, float x, float reset, string name, string console_name, ref ValidationSettings settings) { if (!(x < p)) { System.Console.WriteLine("CyreRex.CyreRexConsole.Options.Validate(): " + name + " must be " +  x + "<x: " + p + ", resetting to: " + reset); if (settings.also_print_to_console) ETGModConsole.Log( "'" + console_name + "' must be " + x + "<x, resetting to: " + reset); p = reset; } }
        /// <summary>
        /// Positive means strictly greater than zero, so 0 itself is reset.
        /// </summary>
        private static void ResetIfNotPositive(ref float p, float reset, string name, string console_name, ref ValidationSettings settings) { ResetIfNotGreater(ref p, 0.0f, reset, name, console_name, ref settings); }
        /// <summary>
        /// Both bounds are inclusive; NaN fails both comparisons and lands in the reset branch.
        /// </summary>
        private static void ResetIfOutOfRange(ref float p, float x1, float x2, float reset, string name, string console_name, ref ValidationSettings settings) { if (x1 <= p && p <= x2) { } else { System.Console.WriteLine("CyreRex.CyreRexConsole.Options.Validate(): " + name + " must be " + x1 + "<=x<=" + x2 + ": " + p + ", resetting to: " + reset); if (settings.also_print_to_console) ETGModConsole.Log( "'" + console_name + "' must be "+ x1 + "<=x<=" + x2 + ", resetting to: " + reset); p = reset; } }
        /// <summary>
        /// With inclusive bounds of 0 and 1, p = 0 and p = 1 are kept, while p = 1.01 or -0.1 is
        /// reset.
        /// </summary>
        private static void ResetIfNotUnitRange(ref float p, float reset, string name, string console_name, ref ValidationSettings settings) { ResetIfOutOfRange(ref p, 0.0f, 1.0f, reset, name, console_name, ref settings); }

        /// <summary>
        /// Passed by ref to the helpers; its only field decides whether failures are also logged to
        /// the in-game console.
        /// </summary>
        private struct ValidationSettings
        {
          public bool also_print_to_console;
        }

    }
}
