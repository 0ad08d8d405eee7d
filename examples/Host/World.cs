// The game's part of a run, as plainly as the plug-in needs it: the run's managers with one stock enemy
// per difficulty and one kind of valuable, then a generated level (a row of rooms with walls, room
// volumes, level points and valuable volumes), the enemy setup (EnemyDirector.AmountSetup, then the
// picked stock enemies spawn), and the local player with its controller and camera rig.
using System.Collections.Generic;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

internal static class World
{
    private const float Room = 12f, Height = 4f, Door = 2f;
    public const int Rooms = 3;

    /// <summary>Starts the run (once; its managers are kept) and a new level of it after levelsCompleted levels.</summary>
    public static void StartRun(int levelsCompleted)
    {
        if (RunManager.instance == null)
        {
            Keep<RunManager>("Run Manager");
            Keep<AudioManager>("Audio Manager");
            var enemyDirector = Keep<EnemyDirector>("Enemy Director");
            for (int d = 0; d < 3; d++)
            {
                var setup = ScriptableObject.CreateInstance<EnemySetup>();
                setup.name = "Enemy - Stock " + (d + 1);
                setup.spawnObjects = new List<PrefabRef> { new PrefabRef { Prefab = StockEnemy(setup.name) } };
                new[] { enemyDirector.enemiesDifficulty1, enemyDirector.enemiesDifficulty2, enemyDirector.enemiesDifficulty3 }[d].Add(setup);
            }
            Valuables.AllValuables.Add(new PrefabRef { Prefab = Vase() });
        }
        RunManager run = RunManager.instance;
        run.levelsCompleted = levelsCompleted;
        EnemyDirector director = EnemyDirector.instance;
        PrefabRef vase = Valuables.AllValuables[0];

        // A new level: the game director, the level itself, then generation.
        var game = new GameObject("Game Director").AddComponent<GameDirector>();
        run.levelCurrent = ScriptableObject.CreateInstance<Level>();
        run.levelCurrent.kind = Level.Kind.Level;
        var preset = ScriptableObject.CreateInstance<LevelValuables>();
        preset.small.Add(vase);
        run.levelCurrent.ValuablePresets.Add(preset);
        new GameObject("Environment Director").AddComponent<EnvironmentDirector>();
        new GameObject("Post Processing").AddComponent<PostProcessing>();
        var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        generator.LevelParent = new GameObject("Level");
        for (int i = 0; i < Rooms; i++) BuildRoom(generator.LevelParent.transform, i, vase);
        generator.Generated = true;

        director.AmountSetup();
        director.enemiesSpawned.Clear();
        // Each spawned enemy parent lists itself in enemiesSpawned, and wakes a few seconds in.
        foreach (EnemySetup setup in director.enemyListCurrent)
            foreach (EnemyParent parent in Enemies.SpawnEnemy(setup, new Vector3(Rooms / 2 * Room, 0f, 3f), Quaternion.identity))
                parent.DespawnedTimer = 5f;

        game.MainCamera = LocalPlayer(new Vector3(0f, 0f, -2f));
        game.currentState = GameDirector.gameState.Main;
    }

    private static Transform _prefabs;

    /// <summary>The game's prefabs: kept for the run under an inactive holder, so they never wake.</summary>
    private static Transform Prefabs()
    {
        if (_prefabs != null) return _prefabs;
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        return _prefabs = holder.transform;
    }

    /// <summary>A manager that lives for the whole run.</summary>
    private static T Keep<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go.AddComponent<T>();
    }

    private static GameObject Part(string name, Transform parent, PrimitiveType shape, Vector3 at, Vector3 size)
    {
        GameObject go = GameObject.CreatePrimitive(shape);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.transform.localScale = size;
        return go;
    }

    /// <summary>Room i of the row along x: floor, outer walls, a doorway to the next room, its volume and points.</summary>
    private static void BuildRoom(Transform level, int i, PrefabRef vase)
    {
        var room = new GameObject("Module " + i).transform;
        room.SetParent(level, false);
        room.localPosition = new Vector3(i * Room, 0f, 0f);
        var module = room.gameObject.AddComponent<Module>();
        Part("Floor", room, PrimitiveType.Cube, new Vector3(0f, -0.1f, 0f), new Vector3(Room, 0.2f, Room));
        Part("Wall", room, PrimitiveType.Cube, new Vector3(0f, Height / 2f, Room / 2f), new Vector3(Room, Height, 0.2f));
        Part("Wall", room, PrimitiveType.Cube, new Vector3(0f, Height / 2f, -Room / 2f), new Vector3(Room, Height, 0.2f));
        if (i == 0) Part("Wall", room, PrimitiveType.Cube, new Vector3(-Room / 2f, Height / 2f, 0f), new Vector3(0.2f, Height, Room));
        float side = (Room - Door) / 2f;
        if (i < Rooms - 1)
            foreach (float z in new[] { -(Door + side) / 2f, (Door + side) / 2f })
                Part("Wall", room, PrimitiveType.Cube, new Vector3(Room / 2f, Height / 2f, z), new Vector3(0.2f, Height, side));
        else Part("Wall", room, PrimitiveType.Cube, new Vector3(Room / 2f, Height / 2f, 0f), new Vector3(0.2f, Height, Room));

        var volume = new GameObject("Room Volume");
        volume.layer = LayerMask.NameToLayer("RoomVolume");
        volume.transform.SetParent(room, false);
        volume.transform.localPosition = Vector3.up * (Height / 2f);
        var box = volume.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(Room, Height, Room);
        var roomVolume = volume.AddComponent<RoomVolume>();
        roomVolume.Module = module;

        var point = new GameObject("Level Point");
        point.transform.SetParent(room, false);
        point.AddComponent<LevelPoint>().Room = roomVolume;
        float c = Room / 2f - 1.5f;
        foreach (var at in new[] { new Vector3(c, 0.05f, c), new Vector3(-c, 0.05f, c), new Vector3(c, 0.05f, -c), new Vector3(-c, 0.05f, -c) })
        {
            var spot = new GameObject("Valuable Volume");
            spot.transform.SetParent(room, false);
            spot.transform.localPosition = at;
            spot.AddComponent<ValuableVolume>().VolumeType = ValuableVolume.Type.Small;
        }
        Valuables.SpawnValuable(vase, room.position + new Vector3(0f, 0.3f, 3f), Quaternion.identity);
    }

    /// <summary>The stock enemy kind, a runner: parent, enable object, enemy with its agent, health and stun, a bite and a body.</summary>
    private static GameObject StockEnemy(string name)
    {
        var root = new GameObject(name);
        root.transform.SetParent(Prefabs(), false);
        var enable = new GameObject("Enable");
        enable.transform.SetParent(root.transform, false);
        var enemy = new GameObject("Enemy");
        enemy.transform.SetParent(enable.transform, false);
        enemy.AddComponent<NavMeshAgent>().speed = 2f;
        enemy.AddComponent<EnemyNavMeshAgent>();
        enemy.AddComponent<EnemyHealth>();
        enemy.AddComponent<EnemyStateStunned>();
        enemy.AddComponent<EnemyVision>();
        enemy.AddComponent<Enemy>();
        enemy.AddComponent<EnemyRunner>().callSound.Sounds = new[] { AudioClip.Create("call", 44100, 1, 44100, false) };
        var bite = new GameObject("Bite").AddComponent<HurtCollider>();
        bite.transform.SetParent(enable.transform, false);
        bite.playerDamage = 10;
        bite.enemyHost = enemy.GetComponent<Enemy>();
        GameObject body = Part("Rigidbody", enable.transform, PrimitiveType.Capsule, Vector3.up, Vector3.one * 0.8f);
        body.AddComponent<Rigidbody>();
        body.AddComponent<PhysGrabObject>();
        body.AddComponent<EnemyRigidbody>();
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = name;
        parent.EnableObject = enable;
        root.AddComponent<Photon.Pun.PhotonView>();
        return root;
    }

    /// <summary>The one kind of valuable: a small grabbable vase.</summary>
    private static GameObject Vase()
    {
        GameObject vase = Part("Valuable Vase", Prefabs(), PrimitiveType.Cube, Vector3.zero, new Vector3(0.3f, 0.4f, 0.3f));
        vase.AddComponent<Rigidbody>().mass = 1.5f;
        vase.AddComponent<PhysGrabObject>();
        var valuable = vase.AddComponent<ValuableObject>();
        valuable.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
        valuable.physAttributePreset.mass = 1.5f;
        vase.AddComponent<Photon.Pun.PhotonView>();
        return vase;
    }

    /// <summary>
    /// The local player at feet position: the avatar (health, visuals, grabber), the controller with
    /// its body, collision and ground probe, and the camera rig (position, aim, main camera).
    /// Everything is built inactive and woken at once, as a spawned prefab is. Returns the camera.
    /// </summary>
    private static Camera LocalPlayer(Vector3 feet)
    {
        var avatarGo = new GameObject("Player Avatar");
        avatarGo.SetActive(false);
        avatarGo.transform.position = feet;
        var avatar = avatarGo.AddComponent<PlayerAvatar>();
        avatar.isLocal = true;
        avatar.steamID = PlayerId(1);
        avatar.playerHealth = avatarGo.AddComponent<PlayerHealth>();
        var visuals = new GameObject("Player Visuals");
        visuals.transform.SetParent(avatarGo.transform, false);
        avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals.playerAvatar = avatar;
        var grabber = new GameObject("Grabber");
        grabber.transform.SetParent(avatarGo.transform, false);
        avatar.physGrabber = grabber.AddComponent<PhysGrabber>();
        var tumble = new GameObject("Player Tumble");
        tumble.SetActive(false);
        tumble.AddComponent<SphereCollider>().radius = 0.3f;
        tumble.AddComponent<Rigidbody>().isKinematic = true;
        tumble.AddComponent<PhysGrabObject>().isPlayer = true;
        avatar.tumble = tumble.AddComponent<PlayerTumble>();
        avatar.tumble.playerAvatar = avatar;

        var body = new GameObject("Player Controller");
        body.SetActive(false);
        body.transform.position = feet;
        body.AddComponent<Rigidbody>().mass = 2f;
        var capsule = body.AddComponent<CapsuleCollider>();
        capsule.center = Vector3.up * 0.9f;
        capsule.height = 1.8f;
        capsule.radius = 0.35f;
        var controller = body.AddComponent<PlayerController>();
        controller.playerAvatarScript = avatar;
        var collision = new GameObject("Collision");
        collision.transform.SetParent(body.transform, false);
        controller.CollisionController = collision.AddComponent<PlayerCollisionController>();
        var ground = new GameObject("Collision Grounded");
        ground.transform.SetParent(body.transform, false);
        ground.AddComponent<SphereCollider>().isTrigger = true;
        ground.AddComponent<PlayerCollisionGrounded>();
        var stand = new GameObject("Collision Stand");
        stand.transform.SetParent(body.transform, false);
        var standShape = stand.AddComponent<CapsuleCollider>();
        standShape.isTrigger = true;
        standShape.center = capsule.center;
        standShape.height = capsule.height;
        standShape.radius = capsule.radius;
        stand.AddComponent<PlayerCollisionStand>();

        var rig = new GameObject("Camera Rig");
        rig.SetActive(false);
        rig.transform.position = feet + Vector3.up * 1.5f;
        rig.AddComponent<CameraPosition>();
        var aim = new GameObject("Camera Aim");
        aim.transform.SetParent(rig.transform, false);
        aim.AddComponent<CameraAim>();
        var eye = new GameObject("Main Camera") { tag = "MainCamera" };
        eye.transform.SetParent(aim.transform, false);
        var camera = eye.AddComponent<Camera>();
        eye.AddComponent<AudioListener>();
        avatar.localCamera = eye.AddComponent<PlayerLocalCamera>();

        avatarGo.SetActive(true);
        tumble.SetActive(true);
        body.SetActive(true);
        rig.SetActive(true);
        return camera;
    }

    /// <summary>The Steam id of player n of the room, the local player being 1.</summary>
    public static string PlayerId(int n) => "7656119000000000" + n;

    /// <summary>
    /// Another player in the room as this machine sees it: an avatar drawn where its owner last sent it,
    /// and a voice that keeps talking (a rising tone, a line a second).
    /// </summary>
    public static PlayerAvatar OtherPlayer(string id, Vector3 at)
    {
        var go = new GameObject("Remote Avatar");
        go.SetActive(false);
        go.transform.position = at;
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.steamID = id;
        avatar.clientPositionCurrent = at;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        var visuals = new GameObject("Player Visuals");
        visuals.transform.SetParent(go.transform, false);
        avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals.playerAvatar = avatar;
        Part("Body", visuals.transform, PrimitiveType.Capsule, Vector3.up, Vector3.one * 0.7f);
        var voice = new GameObject("Voice");
        voice.transform.SetParent(go.transform, false);
        avatar.voiceChat = voice.AddComponent<PlayerVoiceChat>();
        AudioClip line = AudioClip.Create("line", 16000, 1, 16000, false);
        line.SetData(Enumerable.Range(0, 16000).Select(i => i / 16000f - 0.5f).ToArray(), 0);
        avatar.voiceChat.audioSource = voice.AddComponent<AudioSource>();
        avatar.voiceChat.audioSource.clip = line;
        avatar.voiceChat.audioSource.loop = true;
        avatar.voiceChatFetched = true;
        avatar.voiceChat.isTalking = true;
        go.SetActive(true);
        avatar.voiceChat.audioSource.Play();
        return avatar;
    }
}
