/*
 * Gives each enemy a component that decides once, at initialization, whether the enemy is jammed
 * (black phantom) and whether it is hallowed, from forced options or from a roll against the
 * players' curse or hallow stat. Hallowed status adds a shader material, scales bullet speed and
 * maximum health, and, once the enemy is engaged, also scales its local time scale and movement
 * speed. Engagement is detected by a MonoMod hook on the game's private OnEngaged. UnmakeHallowed
 * undoes these changes by dividing by the same multipliers, so each component keeps its own copy
 * of the options. The static EnableComponent and DisableComponent add and remove the event
 * handlers and the hook.
 */
using System;
using System.Linq;
using Brave.BulletScript;
using MonoMod.RuntimeDetour;
using UnityEngine;
using CyreRex.ExtraStats;

namespace CyreRex.Components
{
    /// <summary>
    /// Per-enemy component that decides cursed and hallowed status once at start, then applies and
    /// can reverse cyrerex changes to looks, health, bullets and speed.
    /// </summary>
    class AIActor_JamHallow : MonoBehaviour
    {
        /// <summary>
        /// Per-component copy of the console options, taken in InitializeComponent. Make and unmake
        /// both read this copy, so a later change to the global options does not change the factor
        /// that a reversal divides by.
        /// </summary>
        public ModOptions Options;



        /// <summary>
        /// Copy of the actor's private engaged flag. It only goes from false to true, because
        /// CheckEngaged stops re-reading it once it is set.
        /// </summary>
        protected bool HasBeenEngaged = false; // AIActor.m_hasBeenEngaged
        /// <summary>
        /// Found lazily by InitializeActor. Most methods return early while it is null.
        /// </summary>
        protected AIActor Actor = null;
        protected string ActorGuid = "";
        /// <summary>
        /// Set at initialization when the enemy is rolled or forced jammed, and later kept in sync
        /// with actor.IsBlackPhantom by EnsureJamHallowStatus.
        /// </summary>
        protected bool StatusJammed = false;
        protected bool StatusHallowed = false;
        /// <summary>
        /// Makes sure the time-scale and movement changes are applied at most once per hallowed
        /// period, even if MakeHallowedEngaged is called again from the hook.
        /// </summary>
        protected bool StatusHallowedWhileEngaged = false;

        /// <summary>
        /// Chooses between the boss multipliers and the regular multipliers everywhere below.
        /// </summary>
        protected bool IsBoss = false;

        /// <summary>
        /// InitializeComponent is called from both OnPreStart and Start; this flag lets only the
        /// first call do any work.
        /// </summary>
        protected bool ComponentWasInitialized = false;

        /// <summary>
        /// The material instance this component added to the renderer. The component owns it and
        /// destroys it in OnDestroy or UnmakeHallowed.
        /// </summary>
        protected Material ManualMaterial = null;


        /// <summary>
        /// Shared by all components, so repeated enable or disable calls are no-ops.
        /// </summary>
        protected static bool ComponentEnabled = false;
        protected static Hook ComponentHook_OnEngaged = null;

        /// <summary>
        /// Template material built once on the first enable. MakeHallowed gives each enemy its own
        /// clone of it.
        /// </summary>
        protected static Material HallowedMaterial = null;


        public static void EnableComponent()
        {
            if (!ComponentEnabled)
            {
                if (HallowedMaterial == null)
                {
                    HallowedMaterial = new Material(ShaderCache.Acquire("Brave/Internal/RainbowChestShader"));
                    HallowedMaterial.name += "_Hallowed";
                }

                ComponentEnabled = true;

                ETGMod.AIActor.OnPreStart += AIActor_OnPreStart;
                ETGMod.AIActor.OnBlackPhantomnessCheck += AIActor_OnJamCheck;
                ETGMod.AIActor.OnPostStart += AIActor_OnPostStart;
                
                // Each line prints True when the reflection lookup used below finds no method, as
                // a console check before the hook is built.
                Console.WriteLine(typeof(AIActor).GetMethod("OnEngaged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) == null);
                Console.WriteLine(typeof(AIActor_JamHallow).GetMethod("HookMethod_OnEngaged", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic) == null);
                // Redirects every AIActor.OnEngaged call to HookMethod_OnEngaged, which receives
                // the original method as orig.
                ComponentHook_OnEngaged = new Hook(typeof(AIActor).GetMethod("OnEngaged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic), typeof(AIActor_JamHallow).GetMethod("HookMethod_OnEngaged", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
            }
        }

        /// <summary>
        /// Removes the handlers and the hook. Changes already applied to existing enemies are left
        /// in place.
        /// </summary>
        public static void DisableComponent()
        {
            if (ComponentEnabled)
            {
                ComponentEnabled = false;

                ETGMod.AIActor.OnPreStart -= AIActor_OnPreStart;
                ETGMod.AIActor.OnBlackPhantomnessCheck -= AIActor_OnJamCheck;
                ETGMod.AIActor.OnPostStart -= AIActor_OnPostStart;

                ComponentHook_OnEngaged.Dispose();
                ComponentHook_OnEngaged = null;
            }
        }

        /// <summary>
        /// Values other than On and Off do nothing.
        /// </summary>
        public static void EnableDisableComponent(ModOptions.EnableOption state)
        {
            switch (state)
            {
                case ModOptions.EnableOption.On:
                    EnableComponent();
                    break;

                case ModOptions.EnableOption.Off:
                    DisableComponent();
                    break;
            }
        }

        protected static void HookMethod_OnEngaged(System.Action<AIActor, bool> orig, AIActor self, bool isReinforcement)
        {
            // The original runs first, so the actor's private m_hasBeenEngaged is already set when
            // CheckEngaged reads it.
            orig(self, isReinforcement);
            if (self == null) { return; }
            AIActor_JamHallow component = GetThisComponent(self);
            if (component != null)
            {
                component.CheckEngaged();
                component.MakeHallowedEngaged();
            }
        }

        

        /// <summary>
        /// Reads the private engaged field through reflection and caches the value in
        /// HasBeenEngaged.
        /// </summary>
        protected void CheckEngaged()
        {
            if (HasBeenEngaged) { return; }

            // Unity's overloaded equality makes `this == null` true once the component has been
            // destroyed.
            if (this == null || Actor == null) { return; }

            System.Reflection.FieldInfo hasBeenEngaged = typeof(AIActor).GetField("m_hasBeenEngaged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            HasBeenEngaged = (bool)hasBeenEngaged.GetValue(Actor);
        }

        

        // Enemy spawned, add scripts
        public static void AIActor_OnPreStart(AIActor x)
        {
            // Runs on the pre-start event, so the jam decision and the Force/PreventBlackPhantom
            // flags are already in place when later start handlers run.
            AIActor_JamHallow EnsureComponent = GetOrAddThisComponent(x);

            if (EnsureComponent != null)
            {
                EnsureComponent.InitializeComponent();
            }
        }

        public static void AIActor_OnJamCheck(AIActor x)
        {
        }

        public static void AIActor_OnPostStart(AIActor x)
        {
        }

        

        
        


        public static AIActor_JamHallow GetThisComponent(AIActor actor)
        {
            // Catches a NullReferenceException thrown while reading gameObject, logs it and
            // returns null. A missing component also yields null; nothing is added.
            try
            {
                if (actor == null || actor.gameObject == null) { return null; }
            }
            catch (NullReferenceException e)
            {
                Console.WriteLine("CyreRex.Components.AIActor_JamHallow.GetThisComponent(): Error when attempting to get gameObject! Cannot obtain this component from actor! " + e.Message);
                return null;
            }

            return actor.gameObject.GetComponent<AIActor_JamHallow>();
        }

        public static AIActor_JamHallow GetOrAddThisComponent(AIActor actor)
        {
            try
            {
                if (actor == null || actor.gameObject == null) { return null; }
            }
            catch (NullReferenceException e)
            {
                Console.WriteLine("CyreRex.Components.AIActor_JamHallow.GetOrAddThisComponent(): Error when attempting to get gameObject! Cannot obtain or add this component from actor! " + e.Message);
                return null;
            }

            // Returns the existing component if there is one, so repeated spawn events do not
            // stack components.
            return actor.gameObject.GetOrAddComponent<AIActor_JamHallow>();
        }

        public void Awake()
        {
        }

        public void Start()
        {
            // Covers components that were not created through OnPreStart. The initialized flag
            // turns a second call into a no-op.
            InitializeComponent();
        }
        
        public void OnDestroy()
        {
            // Frees the per-enemy material clone. The renderer's material array is not edited
            // here.
            if (ManualMaterial != null)
            {
                Destroy(ManualMaterial);
                ManualMaterial = null;
            }
        }

        protected void InitializeActor()
        {
            if (Actor != null) { return; }
            if (this == null) { return; }
            if (this.gameObject == null) { return; }

            Actor = (AIActor)base.gameObject.GetComponent<GameActor>();
        }

        // Local bullets
        protected void BulletSpawned(Bullet b, Projectile p)
        {
            if (IsHallowed())
            {
                if (IsBoss)
                {
                    if (CyreRexMain.Instance.ConsoleOptions.IsExtraEnemyBulletSpeedAlterationLocation(ActorGuid, ConsoleOptions.ExtraBulletSpeedAlterationLocation.BulletBankOnBulletSpawned_Bullet_Speed))
                    {
                        b.Speed *= this.Options.HallowedBossOtherSpeedMultiplier;
                    }
                    if (CyreRexMain.Instance.ConsoleOptions.IsExtraEnemyBulletSpeedAlterationLocation(ActorGuid, ConsoleOptions.ExtraBulletSpeedAlterationLocation.BulletBankOnBulletSpawned_Bullet_TimeScale))
                    {
                        b.TimeScale *= this.Options.HallowedBossOtherSpeedMultiplier;
                    }
                    if (CyreRexMain.Instance.ConsoleOptions.IsExtraEnemyBulletSpeedAlterationLocation(ActorGuid, ConsoleOptions.ExtraBulletSpeedAlterationLocation.BulletBankOnBulletSpawned_Projectile_Speed))
                    {
                        p.Speed *= this.Options.HallowedBossOtherSpeedMultiplier;
                    }
                }
                else
                {
                    if (CyreRexMain.Instance.ConsoleOptions.IsExtraEnemyBulletSpeedAlterationLocation(ActorGuid, ConsoleOptions.ExtraBulletSpeedAlterationLocation.BulletBankOnBulletSpawned_Bullet_Speed))
                    {
                        b.Speed *= this.Options.HallowedOtherSpeedMultiplier;
                    }
                    if (CyreRexMain.Instance.ConsoleOptions.IsExtraEnemyBulletSpeedAlterationLocation(ActorGuid, ConsoleOptions.ExtraBulletSpeedAlterationLocation.BulletBankOnBulletSpawned_Bullet_TimeScale))
                    {
                        b.TimeScale *= this.Options.HallowedOtherSpeedMultiplier;
                    }
                    if (CyreRexMain.Instance.ConsoleOptions.IsExtraEnemyBulletSpeedAlterationLocation(ActorGuid, ConsoleOptions.ExtraBulletSpeedAlterationLocation.BulletBankOnBulletSpawned_Projectile_Speed))
                    {
                        p.Speed *= this.Options.HallowedOtherSpeedMultiplier;
                    }
                }
            }
        }

        /// <summary>
        /// Jam decision order: ForceOn or ForceOff settles it. Otherwise On together with the force
        /// check jams the enemy. Otherwise a roll may jam it unless PreventBlackPhantom is set. A
        /// failed roll keeps the starting ForceBlackPhantom value. Hallow follows the same order,
        /// with the roll also requiring AllowHallow On. The actor's flags are then both rewritten
        /// so the game cannot jam it independently. The flag is set first, so if no actor is found,
        /// initialization is never retried.
        /// </summary>
        protected void InitializeComponent()
        {
            if (!ComponentWasInitialized)
            {
                ComponentWasInitialized = true;

                // Attempt to grab actor if not done already
                InitializeActor();

                // Abort if still no actor
                if (Actor == null) { return; }

                AIActor actor = Actor;
                ActorGuid = actor.EnemyGuid;

                this.Options = CyreRexMain.Instance.ConsoleOptions.Options.Clone(); // Clone this for safe use later

                IsBoss = OtherUtilities.IsBossEnemy(actor);

                bool doBlackPhantom = actor.ForceBlackPhantom;
                bool doHallowed = false;

                if (this.Options.AllCursed == ModOptions.ForceEnableOption.ForceOn)
                {
                    doBlackPhantom = true;
                }
                else if (this.Options.AllCursed == ModOptions.ForceEnableOption.ForceOff)
                {
                    doBlackPhantom = false;
                }
                else if (this.Options.AllCursed == ModOptions.ForceEnableOption.On && CheckForceJamAllEnemies(actor))
                {
                    doBlackPhantom = true;
                }
                else if (!actor.PreventBlackPhantom)
                {
                    if (RollForJam(actor, this.Options, this.Options.AllowSuperChances == ModOptions.EnableOption.On))
                    {
                        doBlackPhantom = true;
                    }
                }

                if (this.Options.AllHallowed == ModOptions.ForceEnableOption.ForceOn)
                {
                    doHallowed = true;
                }
                else if (this.Options.AllHallowed == ModOptions.ForceEnableOption.ForceOff)
                {
                    doHallowed = false;
                }
                else if (this.Options.AllHallowed == ModOptions.ForceEnableOption.On && CheckForceHallowAllEnemies(actor))
                {
                    doHallowed = true;
                }
                else if (this.Options.AllowHallow == ModOptions.EnableOption.On)
                {
                    if (!actor.PreventBlackPhantom)
                    {
                        if (RollForHallow(actor, this.Options, this.Options.AllowSuperChances == ModOptions.EnableOption.On))
                        {
                            doHallowed = true;
                        }
                    }
                }

                if (doBlackPhantom)
                {
                    this.StatusJammed = true;
                    actor.PreventBlackPhantom = false;
                    actor.ForceBlackPhantom = true;
                }
                else
                {
                    actor.PreventBlackPhantom = true;
                    actor.ForceBlackPhantom = false;
                }

                if (doHallowed)
                {
                    MakeHallowed();
                }
            }
        }

        protected bool CheckForceJamAllEnemies(AIActor enemy)
        {
            // Always false, so the AllCursed On branch falls through to the normal roll.
            return false;
        }

        protected bool CheckForceHallowAllEnemies(AIActor enemy)
        {
            // Always false, so the AllHallowed On branch falls through to the AllowHallow roll.
            return false;
        }

        /// <summary>
        /// Rolls against the total curse. With super chances off it passes threshold 0, and
        /// RollForJamHallow then skips the super bonus because 0 - 10 is not positive.
        /// </summary>
        protected static bool RollForJam(AIActor enemy, ModOptions options, bool allow_super_chances)
        {
            if (enemy == null) { return false; }
            else if (allow_super_chances)
            {
                return RollForJamHallow(enemy, PlayerStats.GetTotalCurse(), options.CurseSuperThreshold, options.CurseSuperChance);
            }
            else
            {
                return RollForJamHallow(enemy, PlayerStats.GetTotalCurse(), 0, 0);
            }
        }

        /// <summary>
        /// Same as RollForJam, but uses the players' summed additive hallow stat.
        /// </summary>
        protected static bool RollForHallow(AIActor enemy, ModOptions options, bool allow_super_chances)
        {
            if (enemy == null) { return false; }
            else if (allow_super_chances)
            {
                return RollForJamHallow(enemy, ExtraPlayerStat.GetStatPlayers(PlayerStatHallow.HallowStat, StatModifier.ModifyMethod.ADDITIVE), options.HallowSuperThreshold, options.HallowSuperChance);
            }
            else
            {
                return RollForJamHallow(enemy, ExtraPlayerStat.GetStatPlayers(PlayerStatHallow.HallowStat, StatModifier.ModifyMethod.ADDITIVE), 0, 0);
            }
        }

        /// <summary>
        /// A stat of 0 or less never succeeds. The target starts at the game's default jam chance
        /// for this stat and enemy. The roll succeeds when a random value from NextDouble falls
        /// below the target, and the target is not clamped.
        /// </summary>
        protected static bool RollForJamHallow(AIActor enemy, float current_stat_level, float stat_level_super, float super_chance)
        {
            if (enemy == null) { return false; }
            else
            {
                float actual_curse_over_ten = (current_stat_level - 10);
                float actual_curse_over_ten_super = (stat_level_super - 10);

                if (current_stat_level > 0)
                {
                    float roll_target = OtherUtilities.DefaultJamChanceOfEnemy(current_stat_level, enemy);
                    if ((current_stat_level > 10) && (actual_curse_over_ten_super > 0))
                    {
                        // Super bonus, scaled by how far the stat is past 10 relative to how far
                        // the threshold is past 10. Example: stat 15, threshold 20, super chance
                        // 0.9 gives (0.9 - 0.5) * 5 / 10 = 0.2 added. A super chance below 0.5
                        // lowers the target.
                        roll_target += ((super_chance - 0.5f) * (actual_curse_over_ten / actual_curse_over_ten_super));
                    }
                    float roll = (float)CyreRexMain.Instance.Rand.NextDouble();

                    Console.WriteLine("CyreRex.AIActor_JamHallow.RollForJamHallow(): Roll on enemy. Current stat / super level / super chance / roll target / roll: " +
                        current_stat_level + "/" + stat_level_super + "/" + super_chance + "/" + roll_target + "/" + roll);

                    if (roll < roll_target)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Applies cyrerex changes once; the status flag guards against stacking multipliers
        /// on repeated calls.
        /// </summary>
        public void MakeHallowed()
        {
            AIActor actor = Actor;

            if (this == null || actor == null) { return; }

            if (!StatusHallowed)
            {
                this.StatusHallowed = true;

                // Appends a clone of the hallowed material as one extra renderer material. The
                // clone copies the first material's main texture so the shader draws the enemy's
                // own sprite.
                MeshRenderer MeshRenderer = actor.GetComponent<MeshRenderer>();
                Material[] Materials = MeshRenderer.sharedMaterials;
                System.Array.Resize(ref Materials, Materials.Length + 1);


                Material HallowedMaterialInstance = UnityEngine.Object.Instantiate(HallowedMaterial);
                HallowedMaterialInstance.SetTexture("_MainTex", Materials[0].GetTexture("_MainTex"));
                
                Materials[Materials.Length - 1] = HallowedMaterialInstance;
                
                // Assigned back because Unity's sharedMaterials getter returns an array copy.
                MeshRenderer.sharedMaterials = Materials;
                ManualMaterial = HallowedMaterialInstance;


                // Subscribes only if at least one spawn-time location is enabled for this enemy's
                // GUID.
                if (actor.bulletBank != null)
                {
                    // Handle bullet speed alterations here if we haven't directly in the bullet class
                    if (CyreRexMain.Instance.ConsoleOptions.IsExtraEnemyBulletSpeedAlterationLocation(ActorGuid, ConsoleOptions.ExtraBulletSpeedAlterationLocation.BulletBankOnBulletSpawned_Bullet_Speed) ||
                        CyreRexMain.Instance.ConsoleOptions.IsExtraEnemyBulletSpeedAlterationLocation(ActorGuid, ConsoleOptions.ExtraBulletSpeedAlterationLocation.BulletBankOnBulletSpawned_Bullet_TimeScale) ||
                        CyreRexMain.Instance.ConsoleOptions.IsExtraEnemyBulletSpeedAlterationLocation(ActorGuid, ConsoleOptions.ExtraBulletSpeedAlterationLocation.BulletBankOnBulletSpawned_Projectile_Speed))
                    {
                        actor.bulletBank.OnBulletSpawned += BulletSpawned;
                    }
                }

                if (actor.bulletBank != null)
                {
                    // Scales the bank's stored ProjectileData speed in place, so every later
                    // bullet built from these entries is faster.
                    for (int i = 0; i < actor.bulletBank.Bullets.Count; i++)
                    {
                        if (CyreRexMain.Instance.ConsoleOptions.IsExtraEnemyBulletSpeedAlterationLocation(ActorGuid, ConsoleOptions.ExtraBulletSpeedAlterationLocation.BulletBank_ProjectileData_Speed))
                        {
                            if (IsBoss)
                            {
                                actor.bulletBank.Bullets[i].ProjectileData.speed *= this.Options.HallowedBossOtherSpeedMultiplier;
                            }
                            else
                            {
                                actor.bulletBank.Bullets[i].ProjectileData.speed *= this.Options.HallowedOtherSpeedMultiplier;
                            }
                        }
                    }
                }

                if (actor.healthHaver != null)
                {
                    if (IsBoss)
                    {
                        // Example: a maximum of 20 with multiplier 1.5 becomes 30.
                        actor.healthHaver.SetHealthMaximum(actor.healthHaver.GetMaxHealth() * this.Options.HallowedBossHealthMultiplier);
                    }
                    else
                    {
                        actor.healthHaver.SetHealthMaximum(actor.healthHaver.GetMaxHealth() * this.Options.HallowedHealthMultiplier);
                    }
                }

                // If the enemy is already engaged, the engagement changes are applied now;
                // otherwise the OnEngaged hook applies them later.
                MakeHallowedEngaged();
            }
        }

        protected void MakeHallowedEngaged()
        {
            // Needs both StatusHallowed and the engaged flag, so it runs only after MakeHallowed
            // and after engagement, in whichever order they happen.
            CheckEngaged();

            if (StatusHallowed && HasBeenEngaged && !StatusHallowedWhileEngaged)
            {
                StatusHallowedWhileEngaged = true;

                AIActor actor = Actor;

                if (this == null || actor == null) { return; }

                if (IsBoss)
                {
                    actor.LocalTimeScale *= this.Options.HallowedBossOtherSpeedMultiplier;
                    // Dividing by the other-speed multiplier offsets the time-scale change. With
                    // other 2 and movement 1.5, time scale is multiplied by 2 and MovementSpeed by
                    // 0.75. That nets 1.5 if time scale also speeds up movement.
                    actor.MovementSpeed *= this.Options.HallowedBossMovementSpeedMultiplier / (this.Options.HallowedBossOtherSpeedMultiplier);
                }
                else
                {
                    actor.LocalTimeScale *= this.Options.HallowedOtherSpeedMultiplier;
                    actor.MovementSpeed *= this.Options.HallowedMovementSpeedMultiplier / (this.Options.HallowedOtherSpeedMultiplier);
                }
            }
        }

        /// <summary>
        /// Undoes MakeHallowed by dividing by the same cloned multipliers.
        /// </summary>
        public void UnmakeHallowed()
        {
            AIActor actor = Actor;

            if (this == null || actor == null) { return; }

            if (StatusHallowed)
            {
                this.StatusHallowed = false;

                MeshRenderer MeshRenderer = actor.GetComponent<MeshRenderer>();
                Material[] Materials = MeshRenderer.sharedMaterials;
                
                // Finds this component's material by reference, shifts later entries down one
                // slot, and shrinks the array. For example, [A, B, H, C] becomes [A, B, C].
                for (int i = 0; i < Materials.Length; i++)
                {
                    Material CheckMe = Materials[i];
                    if (CheckMe == this.ManualMaterial)
                    {
                        for (int j = 0; j + i + 1 < Materials.Length; j++)
                        {
                            Materials[j + i] = Materials[j + i + 1];
                        }
                        System.Array.Resize(ref Materials, Materials.Length - 1);
                        MeshRenderer.sharedMaterials = Materials;

                        Destroy(ManualMaterial);
                        ManualMaterial = null;

                        break;
                    }
                }

                if (actor.bulletBank != null)
                {
                    // Handle bullet speed alterations here if we haven't directly in the bullet class
                    actor.bulletBank.OnBulletSpawned -= BulletSpawned;
                }
                
                if (actor.bulletBank != null)
                {
                    for (int i = 0; i < actor.bulletBank.Bullets.Count; i++)
                    {
                        // The location is read from the live console options, not from the cloned
                        // Options.
                        if (CyreRexMain.Instance.ConsoleOptions.IsExtraEnemyBulletSpeedAlterationLocation(ActorGuid, ConsoleOptions.ExtraBulletSpeedAlterationLocation.BulletBank_ProjectileData_Speed))
                        {
                            if (IsBoss)
                            {
                                actor.bulletBank.Bullets[i].ProjectileData.speed /= this.Options.HallowedBossOtherSpeedMultiplier;
                            }
                            else
                            {
                                actor.bulletBank.Bullets[i].ProjectileData.speed /= this.Options.HallowedOtherSpeedMultiplier;
                            }
                        }
                    }
                }

                if (actor.healthHaver != null)
                {
                    if (IsBoss)
                    {
                        // Example: 30 divided by 1.5 gives back 20.
                        actor.healthHaver.SetHealthMaximum(actor.healthHaver.GetMaxHealth() / this.Options.HallowedBossHealthMultiplier);
                    }
                    else
                    {
                        actor.healthHaver.SetHealthMaximum(actor.healthHaver.GetMaxHealth() / this.Options.HallowedHealthMultiplier);
                    }
                }

                // StatusHallowed was cleared above, which UnmakeHallowedEngaged requires.
                if (HasBeenEngaged)
                {
                    UnmakeHallowedEngaged();
                }
            }
        }

        protected void UnmakeHallowedEngaged()
        {
            if (!StatusHallowed && HasBeenEngaged && StatusHallowedWhileEngaged)
            {
                StatusHallowedWhileEngaged = false;

                AIActor actor = Actor;

                if (this == null || actor == null) { return; }

                if (IsBoss)
                {
                    actor.LocalTimeScale /= this.Options.HallowedBossOtherSpeedMultiplier;
                    // Dividing by the same ratio used in MakeHallowedEngaged restores
                    // MovementSpeed.
                    actor.MovementSpeed /= this.Options.HallowedBossMovementSpeedMultiplier / (this.Options.HallowedBossOtherSpeedMultiplier);
                }
                else
                {
                    actor.LocalTimeScale /= this.Options.HallowedOtherSpeedMultiplier;
                    actor.MovementSpeed /= this.Options.HallowedMovementSpeedMultiplier / (this.Options.HallowedOtherSpeedMultiplier);
                }
            }
        }

        /// <summary>
        /// Only the jammed flag follows the actor's IsBlackPhantom; the hallowed flag is changed
        /// only by Make or UnmakeHallowed.
        /// </summary>
        protected void EnsureJamHallowStatus()
        {
            AIActor actor = Actor;

            if (this == null || actor == null) { return; }

            if (actor.IsBlackPhantom && !StatusJammed)
            {
                StatusJammed = true;
            }
            else if (!actor.IsBlackPhantom && StatusJammed)
            {
                StatusJammed = false;
            }
        }

        public bool IsJammed()
        {
            EnsureJamHallowStatus();
            return StatusJammed;
        }

        public bool IsHallowed()
        {
            // The sync affects only the jammed flag; the hallowed value is this component's own
            // flag.
            EnsureJamHallowStatus();
            return StatusHallowed;
        }
    }
}
