// 游戏替身（Landfall.TABS 及其 AI / GameState / GameMode 命名空间、DM、TFBGames）：
// 不是游戏本身，只有插件用到的部分：内容数据库、单位（受伤、死亡、销毁）、游戏状态与模式（判定胜负）、
// 音效库、地图地面、死神之翼预制体、描边材质、玩家移除单位（J 键）、投掷物。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using TFBGames;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Imitates the game's runtime for the plugin, wiring its parts through a type-keyed
/// ServiceLocator. TabsGame.Start registers a GameStateManager, a GameModeService holding a
/// SandboxGameMode and a SoundPlayer, builds a ground collider, bodies, props and blueprints, and
/// publishes the content database with ContentDatabase.Set, so ContentDatabase.Instance() returns
/// null until the frame count reaches the start frame plus databaseFrames. On damage, TakeDamage
/// lowers health, and at zero or below Die marks the DataHandler and Unit dead. Die then moves
/// every child rigidbody to layer 9, calls UnitAPI.SetIsDead and counts the death in TeamSystem. If
/// the current mode is a UnitCreatorGameMode, it tells that mode, which in the battle state gives
/// the other team the win when no living teammate remains. Last, Die destroys the unit's object.
/// </summary>
public static class ServiceLocator
{
    private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
    public static T GetService<T>() where T : class => services.TryGetValue(typeof(T), out var s) ? (T)s : null;
    public static void RegisterService<T>(T service) where T : class { services[typeof(T)] = service; }
}

/// <summary>描边组件：Awake 时从 Resources 取两个材质。</summary>
public class Outline : MonoBehaviour
{
    public enum Mode { OutlineAll, OutlineVisible, OutlineHidden, OutlineAndSilhouette, SilhouetteOnly }
    public Mode OutlineMode { get; set; }
    public Color OutlineColor { get; set; } = Color.white;
    public float OutlineWidth { get; set; } = 2f;
    private Material outlineMaskMaterial;
    private Material outlineFillMaterial;

    private void Awake()
    {
        Material mask = Resources.Load<Material>("Materials/OutlineMask"), fill = Resources.Load<Material>("Materials/OutlineFill");
        if (mask != null) outlineMaskMaterial = Instantiate(mask);
        if (fill != null) outlineFillMaterial = Instantiate(fill);
    }
}

namespace Landfall.TABS
{
    public enum Team { Red, Blue }
    public enum DamageType { Default, Gore }

    [Serializable]
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public const int _LOCAL_CONTENT = -1;
        public int m_modID;
        public int m_ID;
        public DatabaseID(int modID, int id) { m_modID = modID; m_ID = id; }
        public bool Equals(DatabaseID o) => m_modID == o.m_modID && m_ID == o.m_ID;
        public override bool Equals(object o) => o is DatabaseID d && Equals(d);
        public override int GetHashCode() => m_modID * 397 ^ m_ID;
        public override string ToString() => m_modID + "/" + m_ID;
    }

    public class UnitRig
    {
        public enum EquipType { None, Head, Torso, Hip, Arms, Legs }
    }

    public class PropItemData
    {
        public Vector3 m_positionOffset;
        public Vector3 m_scale = Vector3.one;
        public UnitRig.EquipType m_equip;
        public int[] m_colors = new int[0];
        public bool[] m_isTeamColor = new bool[0];
    }

    public class AudioPathData
    {
        public string Category, Effect;
        public float Pitch, Volume;
        public AudioPathData(string category, string effect, float pitch, float volume) { Category = category; Effect = effect; Pitch = pitch; Volume = volume; }
    }

    public class Faction
    {
        public string Name;
        public int ID;
        public Sprite icon;
        public UnitBlueprint[] Units = new UnitBlueprint[0];
    }

    public class UnitBlueprint
    {
        public string Name;
        public GameObject UnitBase;
        public float health = 100f, damageMultiplier = 1f, attackSpeedMultiplier = 1f, healthMultiplier = 1f, rangeMultiplier = 1f, sizeMultiplier = 1f;
        public bool forceNoRandomSize, holdinigWithTwoHands;
        public int cost = 100;
        public Sprite icon;
        public GameObject LeftWeapon, RightWeapon;
        public float VoicePitch = 1f;
        public UnityEngine.Object voiceBundle;
#pragma warning disable CS0169 // 游戏按名字反射读写的私有字段
        private string vocalRef, deathRef;
        private AudioPathData vocalPathData, deathPathData;
#pragma warning restore CS0169
        public GameObject[] m_props = new GameObject[0];
        public PropItemData[] m_propData = new PropItemData[0];
        private DatabaseID[] m_propDatabaseIds = new DatabaseID[0];

        /// <summary>从身体造一个上场的单位。</summary>
        public GameObject Spawn(Vector3 position, Quaternion rotation, Team team, out Unit unit)
        {
            GameObject go = Object.Instantiate(UnitBase, position, rotation);
            go.name = Name;
            go.transform.localScale = Vector3.one * sizeMultiplier;
            unit = go.GetComponent<Unit>();
            unit.unitBlueprint = this;
            unit.Team = team;
            unit.data.maxHealth = unit.data.health = health * healthMultiplier;
            go.GetComponent<WeaponHandler>().attackSpeedMultiplier = attackSpeedMultiplier;
            go.SetActive(true);
            return go;
        }
    }

    public class Unit : MonoBehaviour
    {
        public UnitBlueprint unitBlueprint;
        public DataHandler data;
        public Team Team;
        public bool dead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyUnit() { Object.Destroy(gameObject); }
    }

    public class DataHandler : MonoBehaviour
    {
        private bool dead;
        public Rigidbody mainRig;
        public Transform torso;
        public float health = 100f, maxHealth = 100f;
        public float ragdollControl = 1f, muscleControl = 1f, immunityForSeconds;
        public float movementSpeedMultiplier = 1f;
        public bool isGrounded = true;
        public HealthHandler healthHandler;
        public GeneralInput input;
        public Unit unit;

        public bool Dead
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => dead;
            [MethodImpl(MethodImplOptions.NoInlining)] set => dead = value;
        }
    }

    public class HealthHandler : MonoBehaviour
    {
        public const int RagdollLayer = 9;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default)
        {
            DataHandler data = GetComponent<DataHandler>();
            if (data.Dead) return;
            data.health -= damage;
            if (data.health <= 0f) Die(damager);
        }

        /// <summary>倒地：变布娃娃层、通知 AI、队伍与游戏模式，然后清走身体。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die(Unit damager)
        {
            DataHandler data = GetComponent<DataHandler>();
            if (data.Dead) return;
            data.Dead = true;
            Unit unit = data.unit;
            unit.dead = true;
            foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>()) rb.gameObject.layer = RagdollLayer;
            GetComponent<AI.UnitAPI>()?.SetIsDead();
            AI.Systems.TeamSystem.TriggerUnitDeathAction(unit);
            (ServiceLocator.GetService<GameModeService>()?.CurrentGameMode as UnitCreatorGameMode)?.OnUnitDied(unit);
            unit.DestroyUnit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die(bool playEffects) { Die((Unit)null); }
    }

    public class WeaponHandler : MonoBehaviour { public float attackSpeedMultiplier = 1f; }
    public class GeneralInput : MonoBehaviour { public Vector3 inputDirection; }
    public class UnitSounds : MonoBehaviour
    {
        public AudioPathData VocalPathData, DeathPathData;
        public float Pitch = 1f;
    }

    public class GooglyEye : MonoBehaviour
    {
        public GameObject open, blink, dead, startle;
        public Transform pupil;
    }

    public class ReaperWings : MonoBehaviour { public Unit unit; }

    /// <summary>投掷物：带着发射方的队伍，ResetTeam 后谁都能打中。</summary>
    public class ProjectileHit : MonoBehaviour
    {
        public Team? team;
        public void ResetTeam() { team = null; }
    }

    public class MoveTransform : MonoBehaviour
    {
        public Vector3 velocity;
        private void Update() { transform.position += velocity * Time.deltaTime; }
    }

    /// <summary>玩家的放置工具：J 键移除光标下的单位。</summary>
    public class UnitPlacementBrush
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveUnit(Unit unit) { Object.Destroy(unit.gameObject); }
    }

    /// <summary>替身专用：把游戏带的东西摆好（服务、地图、内容、资源）。</summary>
    public static class TabsGame
    {
        public const int UnitLayer = 8;
        public const int DarkBodyId = 1743218764;
        public static readonly int[] PropIds = { 1283746501, -902134557, 556677123 };
        public static readonly DatabaseID DarkUnitId = new DatabaseID(DatabaseID._LOCAL_CONTENT, 1585306391);

        public static void Start(int databaseFrames = 5)
        {
            var gsm = new GameStateManager();
            ServiceLocator.RegisterService(gsm);
            ServiceLocator.RegisterService(new GameModeService { CurrentGameMode = new SandboxGameMode() });
            var bank = new SoundBank { name = "SoundBank", Categories = new[] { Vocals("Ancient Attack Vocals"), Vocals("Ancient Death Vocals") } };
            ServiceLocator.RegisterService(new SoundPlayer(bank));

            var map = new GameObject("Map");
            var ground = map.AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(1000f, 1f, 1000f);

            var db = new LandfallContentDatabase();
            db.DefaultUnitBase = Body("Humanoid", new Color(0.8f, 0.7f, 0.6f));
            db.Add(new DatabaseID(DatabaseID._LOCAL_CONTENT, DarkBodyId), Body("DarkBody", new Color(0.05f, 0.05f, 0.05f)));
            for (int i = 0; i < PropIds.Length; i++)
            {
                var prop = new GameObject("Prop_" + i);
                prop.AddComponent<MeshRenderer>();
                Resources.Register("Props/" + prop.name, prop);
                db.Add(new DatabaseID(DatabaseID._LOCAL_CONTENT, PropIds[i]), prop);
            }
            var dark = new UnitBlueprint { Name = "黑暗", UnitBase = db.GetGameObject(new DatabaseID(DatabaseID._LOCAL_CONTENT, DarkBodyId)), health = 1000f };
            var peasant = new UnitBlueprint { Name = "Peasant", UnitBase = db.DefaultUnitBase, health = 100f };
            db.Add(DarkUnitId, dark);
            db.Add(new DatabaseID(DatabaseID._LOCAL_CONTENT, 1), peasant);
            db.Factions.Add(new Faction { Name = "Legacy", ID = 1, Units = new[] { peasant } });
            db.Factions.Add(new Faction { Name = "Secret", ID = 2, Units = new[] { dark } });
            ContentDatabase.Set(new ContentDatabase(db), Time.frameCount + databaseFrames);

            var wings = new GameObject("Move_ReaperWings");
            wings.AddComponent<ReaperWings>();
            foreach (string side in new[] { "WingL", "WingR" })
            {
                var w = new GameObject(side);
                w.transform.SetParent(wings.transform, false);
                w.transform.localPosition = new Vector3(side == "WingL" ? -0.8f : 0.8f, 1.6f, -0.2f);
                w.transform.localScale = new Vector3(1.4f, 1f, 0.05f);
                w.AddComponent<MeshRenderer>();
            }
            Resources.Register("Moves/Move_ReaperWings", wings);
            Resources.Register("Materials/OutlineMask", new Material(Shader.Find("Standard")) { name = "OutlineMask" });
            Resources.Register("Materials/OutlineFill", new Material(Shader.Find("Standard")) { name = "OutlineFill" });
        }

        private static SoundBankCategory Vocals(string category) => new SoundBankCategory
        {
            categoryName = category,
            soundEffects = new[] { new SoundEffectInstance { soundRef = "Zeus", clipTypes = new SoundEffectVariations[0] } },
        };

        /// <summary>一个人形身体：根上挂单位组件，胯（主刚体）、腿、躯干、头和一只眼。</summary>
        private static GameObject Body(string name, Color color)
        {
            var root = new GameObject(name);
            var unit = root.AddComponent<Unit>();
            var data = root.AddComponent<DataHandler>();
            var health = root.AddComponent<HealthHandler>();
            root.AddComponent<AI.UnitAPI>();
            root.AddComponent<WeaponHandler>();
            var input = root.AddComponent<GeneralInput>();
            root.AddComponent<UnitSounds>();
            Transform hip = Part(root.transform, "Hip", new Vector3(0f, 1f, 0f), new Vector3(0.4f, 0.3f, 0.3f), color);
            Part(hip, "Legs", new Vector3(0f, -0.55f, 0f), new Vector3(0.3f, 0.9f, 0.3f), color);
            Transform torso = Part(hip, "Torso", new Vector3(0f, 0.5f, 0f), new Vector3(0.5f, 0.6f, 0.3f), color);
            Transform head = Part(torso, "Head", new Vector3(0f, 0.55f, 0f), new Vector3(0.4f, 0.4f, 0.4f), color);
            var eyeGo = new GameObject("Eye");
            eyeGo.transform.SetParent(head, false);
            eyeGo.transform.localPosition = new Vector3(0f, 0.05f, 0.2f);
            var eye = eyeGo.AddComponent<GooglyEye>();
            eye.open = Child(eyeGo.transform, "Open").gameObject;
            eye.blink = Child(eyeGo.transform, "Blink").gameObject;
            eye.dead = Child(eyeGo.transform, "Dead").gameObject;
            eye.startle = Child(eyeGo.transform, "Startle").gameObject;
            eye.pupil = Child(eyeGo.transform, "Pupil");
            data.mainRig = hip.GetComponent<Rigidbody>();
            data.torso = torso;
            data.healthHandler = health;
            data.input = input;
            data.unit = unit;
            unit.data = data;
            Resources.Register("Units/" + name, root);
            return root;
        }

        private static Transform Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.transform;
        }

        private static Transform Part(Transform parent, string name, Vector3 localPos, Vector3 size, Color color)
        {
            Transform t = Child(parent, name);
            t.localPosition = localPos;
            t.gameObject.layer = UnitLayer;
            t.gameObject.AddComponent<Rigidbody>().mass = size.x * size.y * size.z * 100f;
            t.gameObject.AddComponent<BoxCollider>().size = size;
            Transform mesh = Child(t, "Mesh");
            mesh.localScale = size;
            mesh.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = color };
            return t;
        }
    }
}

namespace Landfall.TABS.AI
{
    public class UnitAPI : MonoBehaviour
    {
        public bool isDead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetIsDead() { isDead = true; }
    }
}

namespace Landfall.TABS.AI.Systems
{
    /// <summary>队伍系统：记下每队倒下了几个（游戏里会触发队友的死亡反应）。</summary>
    public class TeamSystem
    {
        public static readonly Dictionary<Team, int> Deaths = new Dictionary<Team, int>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TriggerUnitDeathAction(Unit unit)
        {
            Deaths.TryGetValue(unit.Team, out int n);
            Deaths[unit.Team] = n + 1;
        }
    }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { MainMenu, Gameplay, BattleState }

    public class GameStateManager
    {
        public GameState GameState { get; private set; } = GameState.Gameplay;
        public void EnterPlacementState() { GameState = GameState.Gameplay; }
        public void EnterBattleState() { GameState = GameState.BattleState; }
    }
}

namespace Landfall.TABS.GameMode
{
    public class GameModeService
    {
        public BaseGameMode CurrentGameMode { get; set; }
    }

    public class BaseGameMode
    {
        public Team? Winner { get; private set; }
        public string WinnerMessage { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DecideWinner(Team winningTeam, string message)
        {
            WinnerMessage = message;
            OnWinnerDecided(winningTeam);
        }

        protected virtual void OnWinnerDecided(Team winningTeam) { Winner = winningTeam; }

        public void ResetWinner() { Winner = null; WinnerMessage = null; }
    }

    public class UnitCreatorGameMode : BaseGameMode
    {
        /// <summary>开战后一方没有活着的单位了，另一方获胜。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnitDied(Unit unit)
        {
            if (ServiceLocator.GetService<GameStateManager>()?.GameState != Landfall.TABS.GameState.GameState.BattleState) return;
            bool left = Object.FindObjectsOfType<Unit>().Any(u => u != unit && u.Team == unit.Team && !u.dead && u.data != null && !u.data.Dead);
            if (!left) DecideWinner(unit.Team == Team.Red ? Team.Blue : Team.Red, "没有活着的单位了");
        }
    }

    public class SandboxGameMode : UnitCreatorGameMode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnWinnerDecided(Team winningTeam) { base.OnWinnerDecided(winningTeam); }
    }
}

namespace DM
{
    public class ContentDatabase
    {
        private static ContentDatabase instance;
        /// <summary>替身专用：数据库在这一帧之后才起来。</summary>
        public static int ReadyFrame;
        public LandfallContentDatabase LandfallContentDatabase { get; }
        public UserContentDatabase UserContentDatabase { get; } = new UserContentDatabase();

        public ContentDatabase(LandfallContentDatabase db) { LandfallContentDatabase = db; }
        public static void Set(ContentDatabase db, int readyFrame) { instance = db; ReadyFrame = readyFrame; }
        public static ContentDatabase Instance() => Time.frameCount >= ReadyFrame ? instance : null;

        public GameObject GetGameObject(DatabaseID id) => LandfallContentDatabase.GetGameObject(id);
        public UnitBlueprint GetUnitBlueprint(DatabaseID id) => LandfallContentDatabase.GetUnitBlueprint(id);
        public Faction GetFactionByName(string name) => LandfallContentDatabase.Factions.FirstOrDefault(f => f.Name == name);
    }

    public class LandfallContentDatabase
    {
        private readonly Dictionary<DatabaseID, GameObject> m_characterProps = new Dictionary<DatabaseID, GameObject>();
        private readonly Dictionary<DatabaseID, GameObject> m_unitBases = new Dictionary<DatabaseID, GameObject>();
        private readonly Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();
        public readonly List<Faction> Factions = new List<Faction>();
        public GameObject DefaultUnitBase;

        public void Add(DatabaseID id, GameObject go)
        {
            if (go.GetComponent<Unit>() != null) m_unitBases[id] = go; else m_characterProps[id] = go;
        }

        public void Add(DatabaseID id, UnitBlueprint bp) { m_unitBlueprints[id] = bp; }

        public GameObject GetGameObject(DatabaseID id) =>
            m_unitBases.TryGetValue(id, out var b) ? b : m_characterProps.TryGetValue(id, out var p) ? p : null;

        public UnitBlueprint GetUnitBlueprint(DatabaseID id) => m_unitBlueprints.TryGetValue(id, out var u) ? u : null;
    }

    public class UserContentDatabase
    {
        public readonly List<UnitBlueprint> Units = new List<UnitBlueprint>();
        public IEnumerable<UnitBlueprint> GetUnitBlueprints() => Units;
    }
}

namespace TFBGames
{
    public class SoundPlayer
    {
        private SoundBank soundBank;
        public SoundPlayer(SoundBank bank) { soundBank = bank; }
    }

    public class SoundBank : Object
    {
        public SoundBankCategory[] Categories = new SoundBankCategory[0];
    }

    public class SoundBankCategory
    {
        public string categoryName;
        public float volumeMultiplier = 1f, pitchMultiplier = 1f, minDistanceMultiplier = 1f, maxDistanceMultiplier = 1f;
        public Object categoryMixerGroup;
        public SoundEffectInstance[] soundEffects = new SoundEffectInstance[0];
    }

    public struct SoundBackSettings { public float volume; }

    public class SoundEffectInstance
    {
        public string soundRef;
        public Vector2 volume = new Vector2(1f, 1f), pitch = new Vector2(1f, 1f);
        public int priority, maxInstances = 4, lengthInMeasures;
        public float cooldown, spatialBlend, reverbZoneMix = 1f, minDistance = 1f, maxDistance = 50f;
        public int[] transitionMeasures = new int[0];
        public SoundBackSettings category;
        public SoundEffectVariations[] clipTypes = new SoundEffectVariations[0];
    }

    public class SoundEffectVariations
    {
        public enum MaterialType { None, Flesh, Metal, Wood }
        public MaterialType materialType;
        public AudioClip[] clips = new AudioClip[0];
    }
}
