// Stand-in for the game the plug-in is loaded into: its players, their camera and animation, the
// body parts a dead player leaves, the level and the game's lists. Plain: a death leaves a torso
// and legs lying a few metres apart, the auto-connect rejoins them, and the rig is a blank
// placeholder of named bones with one skinned mesh. No art, no scene.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pigeon.Movement;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Pigeon.Movement
{
    public class Player : NetworkBehaviour
    {
        public static Player LocalPlayer { get; set; }
        public string Name { get; set; }
        public Color Color { get; set; } = new(0.3f, 0.8f, 1f);
        public bool IsAlive { get; private set; } = true;
        public Transform RespawnPoint { get; set; }
        public DeadPlayerPart CurrentDeathPart { get; private set; }
        public PlayerLook PlayerLook { get; private set; }
        public PlayerAnimation Animator { get; private set; }
        public int MovementLocks { get; set; }
        public bool CollidersEnabled { get; private set; } = true;
        public IGear[] Gear { get; } = new IGear[3];
        public IGear SelectedGear { get; private set; }
        public int SelectedGearSlot { get; private set; }
        public int LastSelectedGearSlot { get; private set; }

        /// <summary>The torso stays where the player stood, the legs land 4 m in front.</summary>
        public void Kill(UnityEngine.Object source, Vector3 force)
        {
            if (!IsAlive) return;
            IsAlive = false;
            CurrentDeathPart = DeadPlayerPart.Spawn(this, 0, transform.position);
            DeadPlayerPart.Spawn(this, 1, transform.position + transform.forward * 4f);
            PlayerLook.deathSpectateScreen.SetActive(true);
            // Only the local player's own camera follows the torso.
            if (IsOwner) PlayerLook.SpectatingPlayer = CurrentDeathPart.transform;
        }

        public void Resurrect_ServerRpc(Vector3 at, ServerRpcParams rpcParams = default)
        {
            IsAlive = true;
            transform.position = at;
            if (DeadPlayerPart.allParts.Remove(this, out var parts))
                foreach (var part in parts) { part.IsSpawned = false; Destroy(part.gameObject); }
            CurrentDeathPart = null;
            PlayerLook.SpectatingPlayer = null;
            PlayerLook.deathSpectateScreen.SetActive(false);
            PlayerLook.transform.localPosition = Vector3.up * 1.6f;
            PlayerLook.transform.localRotation = Quaternion.identity;
        }

        public void MovePosition(Vector3 at, bool resetVelocity) => transform.position = at;
        public void MovePositionSoft(Vector3 at) => transform.position = at;
        public void EnableColliders(bool enable) => CollidersEnabled = enable;
        public void EquipGear(int slot) => SwapToSlot(slot, Gear[slot]);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SwapToSlot(int slot, IGear gearToHold) => (SelectedGearSlot, SelectedGear) = (slot, gearToHold);

        public void UnequipNow() => (LastSelectedGearSlot, SelectedGear) = (SelectedGearSlot, null);

        internal void Build()
        {
            var look = new GameObject("Look");
            look.transform.SetParent(transform, false);
            look.transform.localPosition = Vector3.up * 1.6f;
            look.AddComponent<Camera>();
            PlayerLook = look.AddComponent<PlayerLook>();
            PlayerLook.player = this;
            PlayerLook.deathSpectateScreen = new GameObject("DeathSpectateScreen");
            PlayerLook.deathSpectateScreen.SetActive(false);
            PlayerLook.killedByText = new GameObject("KilledBy", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            Animator = gameObject.AddComponent<PlayerAnimation>();
            Animator.playerMovement = this;
            Animator.BuildRig();
        }
    }

    public class PlayerLook : MonoBehaviour
    {
        public static PlayerLook Instance { get; set; }
        public static Camera LocalCamera { get; set; }
        internal Player player;
        public Transform SpectatingPlayer { get; internal set; }
        public GameObject deathSpectateScreen;
        public bool DisableMissionHUD;
        public TMP_Text killedByText;

        private void LateUpdate()
        {
            if (!player.IsAlive && SpectatingPlayer != null) HandleSpectatingCamera();
        }

        // The game's own spectating camera: above and behind what it watches.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleSpectatingCamera() => transform.position = SpectatingPlayer.position + Vector3.up * 2f - transform.forward * 3f;

        public void AddTextChatMessage(string text, Player from) => Console.WriteLine("[chat] " + text);
    }

    public class PlayerAnimation : MonoBehaviour
    {
        public GameObject ThirdPersonRig;
        public GameObject LocalThirdPersonRig;
        public Transform thirdPersonWaist;
        public Player playerMovement;

        // The animation sets the waist straight each frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            if (thirdPersonWaist != null) thirdPersonWaist.localRotation = Quaternion.identity;
        }

        internal void BuildRig()
        {
            ThirdPersonRig = new GameObject("ThirdPersonRig");
            var bones = new Dictionary<string, Transform> { ["rig"] = ThirdPersonRig.transform };
            ThirdPersonRig.transform.SetParent(transform, false);
            foreach (var (name, parent, x, y) in new[]
            {
                ("joint_Hips", "rig", 0f, 1f), ("joint_Spine01", "joint_Hips", 0f, 0.1f),
                ("joint_Spine02", "joint_Spine01", 0f, 0.15f), ("joint_Spine03", "joint_Spine02", 0f, 0.15f),
                ("joint_Neck", "joint_Spine03", 0f, 0.2f),
                ("joint_Shoulder_L", "joint_Spine03", -0.2f, 0.15f), ("joint_Elbow_L", "joint_Shoulder_L", -0.3f, 0f),
                ("joint_Shoulder_R", "joint_Spine03", 0.2f, 0.15f), ("joint_Elbow_R", "joint_Shoulder_R", 0.3f, 0f),
                ("joint_Thigh_L", "joint_Hips", -0.1f, -0.1f), ("joint_Thigh_R", "joint_Hips", 0.1f, -0.1f),
            })
            {
                var bone = new GameObject(name).transform;
                bone.SetParent(bones[parent], false);
                bone.localPosition = new Vector3(x, y, 0f);
                bones[name] = bone;
            }
            thirdPersonWaist = bones["joint_Spine01"];
            var body = new GameObject("Body");
            body.transform.SetParent(ThirdPersonRig.transform, false);
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.bones = ThirdPersonRig.GetComponentsInChildren<Transform>();
            skin.rootBone = bones["joint_Hips"];
            skin.sharedMesh = new Mesh { name = "Robot" };
        }
    }
}

public interface IGear { }

public class HoldableObject : NetworkBehaviour
{
    public bool IsHeldByAnyPlayer { get; set; }
    public bool Active { get; set; }
}

public class DeadPlayerPart : HoldableObject
{
    public class Section
    {
        public BoxCollider mainCollider;
        public SectionMesh[] meshes;
    }

    public class SectionMesh
    {
        public Renderer Renderer;
    }

    /// <summary>Dead parts lie on a layer of their own, which does not collide with itself.</summary>
    public const int Layer = 10;
    public static readonly Dictionary<Player, List<DeadPlayerPart>> allParts = [];

    static DeadPlayerPart() => Physics.IgnoreLayerCollision(Layer, Layer);

    public Section[] sections;
    public int initialActiveSection;
    public Rigidbody rigidbody;
    public float __spawnTime;
    public bool hasBeenThrown;
    public Player ParentPlayer { get; private set; }
    public bool AreAllSectionsActive => Array.TrueForAll(sections, s => s.mainCollider.gameObject.activeSelf);

    /// <summary>A part resting on the floor under `at`, with only its own section active.</summary>
    internal static DeadPlayerPart Spawn(Player player, int section, Vector3 at)
    {
        var go = new GameObject(section == 0 ? "Torso" : "Legs");
        go.transform.position = at + Vector3.up * 0.15f;
        var part = go.AddComponent<DeadPlayerPart>();
        part.rigidbody = go.AddComponent<Rigidbody>();
        part.sections = [MakeSection(go, section == 0), MakeSection(go, section == 1)];
        (part.initialActiveSection, part.ParentPlayer, part.__spawnTime) = (section, player, Time.time);
        (part.OwnerClientId, part.IsSpawned) = (player.OwnerClientId, true);
        if (!allParts.TryGetValue(player, out var parts)) allParts[player] = parts = [];
        parts.Add(part);
        return part;
    }

    private static Section MakeSection(GameObject part, bool active)
    {
        var go = new GameObject("Section") { layer = Layer };
        go.transform.SetParent(part.transform, false);
        go.SetActive(active);
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.5f, 0.3f, 0.5f);
        return new Section { mainCollider = box, meshes = [new SectionMesh { Renderer = go.AddComponent<MeshRenderer>() }] };
    }

    /// <summary>A torso that has reached its own legs joins them: the player gets up there.</summary>
    public void HandleAutoConnect()
    {
        var legs = allParts[ParentPlayer].Find(p => p.initialActiveSection == 1);
        if (legs == null) return;
        var gap = legs.transform.position - transform.position;
        if (new Vector2(gap.x, gap.z).magnitude < 1f) ParentPlayer.Resurrect_ServerRpc(legs.transform.position);
    }

    public void SetVelocity_ServerRpc(Vector3 velocity) => rigidbody.linearVelocity = velocity;
}

public class GameManager
{
    public static readonly List<Player> players = [];
    public static Player GetPlayer(ulong clientId) => players.Find(p => p != null && p.OwnerClientId == clientId);

    public static Player SpawnPlayer(ulong clientId, string name, Vector3 at, bool local)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var player = go.AddComponent<Player>();
        (player.Name, player.OwnerClientId, player.IsOwner, player.IsSpawned) = (name, clientId, local, true);
        player.Build();
        players.Add(player);
        if (local) (Player.LocalPlayer, PlayerLook.Instance, PlayerLook.LocalCamera) = (player, player.PlayerLook, player.PlayerLook.GetComponent<Camera>());
        return player;
    }
}

[Flags]
public enum LevelFlags { None = 0, Endless = 1 }

public static class LevelFlagsExtensions
{
    public static bool IsEnabled(this LevelFlags flags, LevelFlags flag) => (flags & flag) == flag;
}

public class LevelData
{
    public static bool IsHub { get; set; }
    public static LevelData Instance { get; set; }
    public LevelFlags LevelFlags { get; set; }

    /// <summary>The hub: a 40 m square floor whose top is at y = 0.</summary>
    public static void LoadHub()
    {
        (IsHub, Instance) = (true, new LevelData());
        var floor = new GameObject("Floor");
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
    }
}

public class Global
{
    public static Global Instance { get; } = new();
    public Sprite[] PlayerDeathIcons { get; } = [new Sprite(), new Sprite()];
}

public class Highlighter
{
    public static readonly List<Ping> pings = [];

    public class Ping
    {
        public Image graphic;
    }
}
