// Stand-in for the host game's content and unit spawning (DM.ContentDatabase, UnitBlueprint.Spawn):
// placeholder maps, unit blueprints with the game's rig, weapon and prop prefabs, served by key. No
// art: meshes are plain boxes, materials blank.
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.RuntimeCleanup;
using UnityEngine;

namespace DM
{
    public class ContentDatabase
    {
        private static ContentDatabase _instance;
        public static ContentDatabase Instance() => _instance ?? (_instance = new ContentDatabase());

        public static readonly string[] UnitNames =
        {
            "UNIT_MEDIEVAL_SQUIRE", "UNIT_MEDIEVAL_KNIGHT", "UNIT_MEDIEVAL_PRIEST", "UNIT_MEDIEVAL_BANJO", "UNIT_FARMER_PITCHFORK",
            "UNIT_FARMER_POTIONSELLER", "UNIT_LEGACY_PEASANT", "UNIT_ANCIENT_SHIELD_ROMAN", "UNIT_ANCIENT_HOPLITE", "UNIT_VIKING_BRAWLER",
            "UNIT_VIKING_JARL", "UNIT_RENAISSANCE_PAINTER", "UNIT_ASIA_MONK", "UNIT_PIRATE_FLINTLOCK", "UNIT_HALLOWEEN_SKELETONWARRIOR",
            "UNIT_SECRET_SKELETONGIANT", "UNIT_TRIBAL_CLUBBER", "UNIT_TRIBAL_THROWER"
        };
        public static readonly string[] WeaponNames =
        {
            "WEAPON_ANCIENT_GLADIUS", "WEAPON_ANCIENT_HOPLITESHIELD", "WEAPON_ANCIENT_SPEARHOPLITE", "WEAPON_ANCIENT_SPEAR_GREEK",
            "WEAPON_FARMER_PITCHFORK", "WEAPON_GOOD_CLERICMACE", "WEAPON_GOOD_SMALLSHIELD", "WEAPON_LEGACY_CENTURIONSHIELD",
            "WEAPON_MEDIEVAL_KINGSWORD", "WEAPON_MEDIEVAL_KNIGHTSWORD", "WEAPON_MEDIEVAL_PRIESTSTAFF", "WEAPON_MEDIEVAL_SHORTSWORD",
            "WEAPON_MEDIEVAL_SWORD", "WEAPON_MISC_AZTEC_CLUB", "WEAPON_MISC_BARBARIAN_SWORD", "WEAPON_MISC_INFANTRYSPEAR", "WEAPON_MISC_MACE",
            "WEAPON_MISC_SPIKED_CLUB", "WEAPON_MISC_VLADHAMMER", "WEAPON_TRIBAL_CLUB", "WEAPON_TRIBAL_SHIELD_TRIBAL",
            "WEAPON_TRIBAL_SPEARRAPTORRIDER", "WEAPON_TRIBAL_STONEAGE_AXE", "WEAPON_TRIBAL_THROWN_SPEAR", "WEAPON_VIKING_BRAWLERAXE"
        };
        public static readonly string[] PropNames =
        {
            "PROP_ANCIENT_BEARD001", "PROP_ANCIENT_BEARD002", "PROP_ANCIENT_BEARD003", "PROP_ANCIENT_BELT001", "PROP_ANCIENT_BELT003",
            "PROP_ANCIENT_BELT004", "PROP_ANCIENT_BOOTS001", "PROP_ANCIENT_CAPE001", "PROP_ANCIENT_CHESTARMOR001", "PROP_ANCIENT_CHESTARMOR002",
            "PROP_ANCIENT_CHESTARMOR003", "PROP_ANCIENT_HAIR001", "PROP_ANCIENT_HELMET001", "PROP_ANCIENT_HELMET002", "PROP_ANCIENT_HELMET003",
            "PROP_ANCIENT_HELMET005", "PROP_ANCIENT_KNEEARMOR001", "PROP_ANCIENT_MINOTAUR_SHOULDERPAD", "PROP_ANCIENT_SANDALS_HIGH",
            "PROP_ANCIENT_SANDALS_LOW", "PROP_ANCIENT_SHIRT001", "PROP_ANCIENT_SHIRT002", "PROP_ANCIENT_SHIRT003", "PROP_ANCIENT_SHIRT004",
            "PROP_ANCIENT_SHOULDERPAD001", "PROP_ANCIENT_SKIRT001", "PROP_ANCIENT_WRISTGUARD002", "PROP_CONANHAIR001", "PROP_CONANNECKLACE001",
            "PROP_CRUSADER_BEARD001", "PROP_FARMER_APRON", "PROP_FARMER_BEARD001", "PROP_FARMER_BEARD002", "PROP_FARMER_BELT001",
            "PROP_FARMER_HAIR001", "PROP_FARMER_HAIR002", "PROP_FARMER_HAT001", "PROP_FARMER_HAT003", "PROP_FARMER_PANTS001",
            "PROP_FARMER_SHIRT001", "PROP_FARMER_SHOES001", "PROP_GLADIATORHELMET001", "PROP_GLADIATORPANTS001", "PROP_GLADIATORSLEEVE001",
            "PROP_LEGACY_DARKPEASANT_PANTS001", "PROP_LEGACY_DARKPEASANT_SHIRT001", "PROP_LEGACY_DARKPEASANT_SHOES001",
            "PROP_LEGACY_DARKPEASANT_VEST001", "PROP_LEGACY_HAIR001", "PROP_LEGACY_PEASANT_DRESS001", "PROP_LEGACY_PEASANT_SHOES001",
            "PROP_MEDIEVAL_HAT001", "PROP_MEDIEVAL_PANTS001", "PROP_MEDIEVAL_SHIRT002", "PROP_MEDIEVAL_SHOES001", "PROP_MISC_HAIR001",
            "PROP_RENAISSANCE_HAIR001", "PROP_RENAISSANCE_HAT001", "PROP_RENAISSANCE_PANTS001", "PROP_RENAISSANCE_SHIRT002",
            "PROP_RENAISSANCE_SHOES001", "PROP_SKULLMASK002", "PROP_TRIBALHAIR002", "PROP_TRIBAL_ARMBAND", "PROP_TRIBAL_BEARD001",
            "PROP_TRIBAL_BRACLET001", "PROP_TRIBAL_BRACLET002", "PROP_TRIBAL_CAPE001", "PROP_TRIBAL_HAIR001", "PROP_TRIBAL_HEADBAND001",
            "PROP_TRIBAL_HELMET001", "PROP_TRIBAL_LEAFNECKLACE001", "PROP_TRIBAL_NECKLACE001", "PROP_TRIBAL_NECKLACE002",
            "PROP_TRIBAL_NECKLACE003", "PROP_TRIBAL_NECKLACE004", "PROP_TRIBAL_SHOULDERPAD001", "PROP_TRIBAL_TUNICA001",
            "PROP_TRIBAL_WAIST001", "PROP_TRIBAL_WAIST002", "PROP_TRIBAL_WAIST003", "PROP_TRIBAL_WAIST004", "PROP_TRIBAL_WAIST005",
            "PROP_VIKING_BOOTS001", "PROP_VIKING_HAIR001", "PROP_VIKING_HAIR002", "PROP_VIKING_HAIR003", "PROP_VIKING_PANTS001",
            "PROP_WESTERN_BEARD001", "PROP_WESTERN_BEARD003", "PROP_WESTERN_BEARD005", "PROP_WESTERN_HAIR001", "PROP_WESTERN_HAIR002"
        };
        public static readonly string[] MapNames = { "Simulation_18_Arena", "Ancient1" };

        private readonly GameObject _root;
        private readonly List<GameObject> _weapons, _props;
        private readonly List<UnitBlueprint> _units;
        private readonly List<MapAsset> _maps;

        private ContentDatabase()
        {
            // Prefabs live under an inactive object kept across loads: found by the asset queries, never updated.
            _root = new GameObject("[Content]");
            Object.DontDestroyOnLoad(_root);
            _root.SetActive(false);
            _weapons = WeaponNames.Select(Placeholders.Weapon).ToList();
            _props = PropNames.Select(Placeholders.Prop).ToList();
            foreach (var go in _weapons.Concat(_props)) go.transform.SetParent(_root.transform, false);
            GameObject eye = Placeholders.Eye();
            eye.transform.SetParent(_root.transform, false);
            _units = UnitNames.Select(n => Placeholders.Blueprint(n, _root.transform, eye, _weapons, _props)).ToList();
            _maps = MapNames.Select(n => { var m = ScriptableObject.CreateInstance<MapAsset>(); m.name = n; m.MapName = n; return m; }).ToList();
        }

        public IEnumerable<GameObject> GetAllWeapons() => _weapons;
        public IEnumerable<GameObject> GetAllCharacterProps() => _props;
        public IEnumerable<UnitBlueprint> GetAllUnitBlueprints() => _units;
        public IEnumerable<MapAsset> GetAllMapAssetsOrdered() => _maps;
    }
}

/// <summary>Builds the placeholder prefabs: boxes with the components the game's prefabs carry.</summary>
internal static class Placeholders
{
    private static Material _blank;
    private static Material Blank => _blank ?? (_blank = new Material(Shader.Find("Standard")) { name = "Blank" });

    internal static GameObject Box(string name, Transform parent, Vector3 localPos, Vector3 size, bool collider)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(size);
        go.AddComponent<MeshRenderer>().sharedMaterial = Blank;
        if (collider) go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    internal static Mesh BoxMesh(Vector3 size)
    {
        Vector3 h = size * 0.5f;
        var v = new List<Vector3>();
        var t = new List<int>();
        AddBox(v, t, Vector3.zero, h);
        var m = new Mesh { name = "Box" };
        m.vertices = v.ToArray();
        m.triangles = t.ToArray();
        m.uv = v.Select(p => new Vector2(p.x / size.x + 0.5f, p.y / size.y + 0.5f)).ToArray();
        m.RecalculateNormals();
        return m;
    }

    private static void AddBox(List<Vector3> v, List<int> t, Vector3 c, Vector3 h)
    {
        int b = v.Count;
        for (int i = 0; i < 8; i++) v.Add(c + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
        int[] q = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };
        for (int f = 0; f < 6; f++)
        {
            int a0 = b + q[f * 4], a1 = b + q[f * 4 + 1], a2 = b + q[f * 4 + 2], a3 = b + q[f * 4 + 3];
            t.AddRange(new[] { a0, a1, a2, a0, a2, a3 });
        }
    }

    private static bool Ranged(string n) => n.Contains("THROWN") || n.Contains("PRIESTSTAFF");
    private static bool Shield(string n) => n.Contains("SHIELD");

    public static GameObject Weapon(string name)
    {
        bool ranged = Ranged(name), shield = Shield(name), spear = name.Contains("SPEAR") || name.Contains("PITCHFORK");
        Vector3 size = shield ? new Vector3(0.6f, 0.8f, 0.08f) : new Vector3(0.06f, spear ? 1.9f : 1.0f, 0.06f);
        GameObject go = Box(name, null, Vector3.zero, size, false);
        var item = go.AddComponent<CharacterItem>();
        item.Entity = new DatabaseEntity(Landfall.TABS.Workshop.WorkshopContentType.Weapon) { Name = name };
        var rig = go.AddComponent<Rigidbody>();
        rig.isKinematic = true;
        go.AddComponent<Holdable>();
        Weapon w = ranged ? go.AddComponent<RangeWeapon>() : (Weapon)go.AddComponent<MeleeWeapon>();
        w.rigidbody = rig;
        w.internalCooldown = shield ? 2.4f : (spear ? 2f : 1.6f);
        w.maxRange = ranged ? 15f : (spear ? 2.6f : 2f);
        Box("Blade", go.transform, new Vector3(0f, size.y * 0.25f, 0f), new Vector3(size.x, size.y * 0.5f, size.z), true);
        go.AddComponent<CollisionWeapon>().damage = shield ? 15f : (spear ? 55f : 60f);
        Box("LOD0", go.transform, Vector3.zero, size * 0.9f, false);
        new GameObject("Handle").AddComponent<ForcePoint>().transform.SetParent(go.transform, false);
        if (ranged)
        {
            var shoot = new GameObject("ShootPosition");
            shoot.AddComponent<ShootPosition>();
            shoot.transform.SetParent(go.transform, false);
            shoot.transform.localPosition = new Vector3(0f, size.y * 0.5f, 0f);
            var rw = (RangeWeapon)w;
            rw.spawnPosition = shoot.transform;
            // The staff casts a heal, a line drawn to the one it heals; the others throw a missile.
            bool heal = name.Contains("PRIESTSTAFF");
            GameObject projectile = heal ? new GameObject("E_PriestHeal") : Box(name + "_Projectile", go.transform, Vector3.zero, new Vector3(0.05f, 0.05f, 0.6f), true);
            if (heal)
            {
                projectile.transform.SetParent(go.transform, false);
                var line = projectile.AddComponent<LineRenderer>();
                line.widthMultiplier = 0.25f;
                line.startColor = new Color(1f, 0.9f, 0.5f);
                line.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "HealLine" };
            }
            else projectile.AddComponent<ProjectileHit>();
            projectile.AddComponent<LineEffect>().widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            projectile.SetActive(false);
            Priv.Set(rw, "objectToSpawn", projectile);
        }
        return go;
    }

    public static GameObject Prop(string name)
    {
        UnitRig.GearType gear = name.Contains("HELMET") || name.Contains("HAIR") || name.Contains("HAT") || name.Contains("BEARD") || name.Contains("MASK") || name.Contains("HEADBAND") ? UnitRig.GearType.Head
            : name.Contains("NECK") ? UnitRig.GearType.Neck
            : name.Contains("SHOULDER") || name.Contains("CAPE") ? UnitRig.GearType.Shoulders
            : name.Contains("SLEEVE") || name.Contains("ARMBAND") ? UnitRig.GearType.Arms
            : name.Contains("WRIST") || name.Contains("BRACLET") ? UnitRig.GearType.Wrists
            : name.Contains("BELT") || name.Contains("WAIST") || name.Contains("SKIRT") || name.Contains("APRON") ? UnitRig.GearType.Waist
            : name.Contains("PANTS") || name.Contains("KNEE") ? UnitRig.GearType.Legs
            : name.Contains("BOOTS") || name.Contains("SHOES") || name.Contains("SANDALS") ? UnitRig.GearType.Feet
            : UnitRig.GearType.Torso;
        GameObject go = new GameObject(name);
        var item = go.AddComponent<CharacterItem>();
        item.Entity = new DatabaseEntity(Landfall.TABS.Workshop.WorkshopContentType.Prop) { Name = name };
        item.GearT = gear;
        GameObject lod = Box("LOD0", go.transform, Vector3.zero, new Vector3(0.3f, 0.2f, 0.3f), false);
        lod.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(name.Contains("ARMOR") || name.Contains("HELMET") ? "Standard" : "TFBG/SimpleVertexColorUnit")) { name = name.Contains("HAIR") ? "M_Hair" : name.Contains("BEARD") ? "M_Beard" : "M_" + name };
        return go;
    }

    /// <summary>A googly eye: a white disc (child 0 / child 0) with the pupil beside it (child 0 / child 1), a lid and a cross.</summary>
    public static GameObject Eye()
    {
        var eye = new GameObject("Eye");
        var holder = new GameObject("EyeHolder");
        holder.transform.SetParent(eye.transform, false);
        Box("White", holder.transform, Vector3.zero, new Vector3(0.08f, 0.01f, 0.08f), false).transform.localRotation = Quaternion.identity;
        GameObject pupil = Box("Pupil", holder.transform, new Vector3(0f, 0.006f, 0f), new Vector3(0.04f, 0.01f, 0.04f), false);
        var g = eye.AddComponent<GooglyEye>();
        g.open = holder.transform;
        g.pupil = pupil.transform;
        // The shut lid and the dead cross, shown instead of the open eye.
        g.blink = Box("Blink", eye.transform, Vector3.zero, new Vector3(0.08f, 0.01f, 0.08f), false).transform;
        g.dead = Box("Dead", eye.transform, Vector3.zero, new Vector3(0.08f, 0.01f, 0.02f), false).transform;
        g.blink.gameObject.SetActive(false);
        g.dead.gameObject.SetActive(false);
        return eye;
    }

    private static readonly (string name, string parent, Vector3 pos)[] Bones =
    {
        ("M_Hip", null, new Vector3(0f, 1.0f, 0f)), ("M_Torso", "M_Hip", new Vector3(0f, 0.35f, 0f)), ("M_Neck", "M_Torso", new Vector3(0f, 0.3f, 0f)),
        ("M_Head", "M_Neck", new Vector3(0f, 0.12f, 0f)),
        ("M_Arm_Left", "M_Torso", new Vector3(-0.28f, 0.2f, 0f)), ("M_Elbow_Left", "M_Arm_Left", new Vector3(-0.05f, -0.3f, 0f)),
        ("M_Wrist_Left", "M_Elbow_Left", new Vector3(0f, -0.25f, 0.05f)), ("M_Hand_Left", "M_Wrist_Left", new Vector3(0f, -0.06f, 0.02f)),
        ("M_Arm_Right", "M_Torso", new Vector3(0.28f, 0.2f, 0f)), ("M_Elbow_Right", "M_Arm_Right", new Vector3(0.05f, -0.3f, 0f)),
        ("M_Wrist_Right", "M_Elbow_Right", new Vector3(0f, -0.25f, 0.05f)), ("M_Hand_Right", "M_Wrist_Right", new Vector3(0f, -0.06f, 0.02f)),
        ("M_Leg_Left", "M_Hip", new Vector3(-0.14f, -0.1f, 0f)), ("M_Knee_Left", "M_Leg_Left", new Vector3(0f, -0.42f, 0f)),
        ("M_Foot_Left", "M_Knee_Left", new Vector3(0f, -0.42f, 0.05f)),
        ("M_Leg_Right", "M_Hip", new Vector3(0.14f, -0.1f, 0f)), ("M_Knee_Right", "M_Leg_Right", new Vector3(0f, -0.42f, 0f)),
        ("M_Foot_Right", "M_Knee_Right", new Vector3(0f, -0.42f, 0.05f)),
    };

    /// <summary>The body rigidbodies, each following a bone, with its collider size.</summary>
    private static readonly (string name, string bone, Vector3 size)[] Bodies =
    {
        ("Hip", "M_Hip", new Vector3(0.34f, 0.25f, 0.22f)), ("Torso", "M_Torso", new Vector3(0.4f, 0.4f, 0.25f)),
        ("Head", "M_Head", new Vector3(0.26f, 0.28f, 0.26f)),
        ("Arm_Left", "M_Arm_Left", new Vector3(0.12f, 0.3f, 0.12f)), ("Elbow_Left", "M_Elbow_Left", new Vector3(0.1f, 0.3f, 0.1f)),
        ("Arm_Right", "M_Arm_Right", new Vector3(0.12f, 0.3f, 0.12f)), ("Elbow_Right", "M_Elbow_Right", new Vector3(0.1f, 0.3f, 0.1f)),
        ("Leg_Left", "M_Leg_Left", new Vector3(0.15f, 0.42f, 0.15f)), ("Knee_Left", "M_Knee_Left", new Vector3(0.13f, 0.42f, 0.13f)),
        ("Leg_Right", "M_Leg_Right", new Vector3(0.15f, 0.42f, 0.15f)), ("Knee_Right", "M_Knee_Right", new Vector3(0.13f, 0.42f, 0.13f)),
    };

    public static UnitBlueprint Blueprint(string name, Transform root, GameObject eyePrefab, List<GameObject> weapons, List<GameObject> props)
    {
        var bp = ScriptableObject.CreateInstance<UnitBlueprint>();
        bp.name = name;
        Priv.Set(bp, "m_entity", new DatabaseEntity(Landfall.TABS.Workshop.WorkshopContentType.Unit) { Name = name });
        bp.health = name.Contains("GIANT") ? 1500f : name.Contains("KNIGHT") || name.Contains("JARL") ? 300f : 100f;
        bp.sizeMultiplier = name.Contains("GIANT") ? 2.5f : 1f;
        bp.UnitBase = UnitBase(name, eyePrefab);
        bp.UnitBase.transform.SetParent(root, false);
        string weapon = name.Contains("SQUIRE") || name.Contains("KNIGHT") ? "WEAPON_MEDIEVAL_SWORD" : name.Contains("PRIEST") ? "WEAPON_MEDIEVAL_PRIESTSTAFF"
            : name.Contains("PITCHFORK") ? "WEAPON_FARMER_PITCHFORK" : name.Contains("THROWER") ? "WEAPON_TRIBAL_THROWN_SPEAR"
            : name.Contains("CLUBBER") || name.Contains("SKELETON") ? "WEAPON_TRIBAL_CLUB" : name.Contains("VIKING") ? "WEAPON_VIKING_BRAWLERAXE" : null;
        bp.RightWeapon = weapon != null ? weapons.First(w => w.name == weapon) : null;
        bp.RightWeaponData = new PropItemData();
        bp.holdinigWithTwoHands = true;
        string faction = name.Split('_')[1];
        bp.m_props = props.Where(p => p.name.Contains("_" + faction + "_")).Take(3).ToArray();
        bp.m_propData = bp.m_props.Select(_ => new PropItemData()).ToArray();
        bp.MovementComponents.Add(new Landfall.TABS.AI.Components.Modifiers.KeepPreferredDistance { Value = 1.5f });
        return bp;
    }

    /// <summary>The rig: the M_* bone tree under Armature, body rigidbodies on the bones, a skinned body mesh "TabsUnit" and eye sockets.</summary>
    private static GameObject UnitBase(string name, GameObject eyePrefab)
    {
        var ub = new GameObject("UnitBase_" + name);
        var armature = new GameObject("Armature");
        armature.transform.SetParent(ub.transform, false);
        var bones = new Dictionary<string, Transform>();
        foreach (var b in Bones)
        {
            var t = new GameObject(b.name).transform;
            t.SetParent(b.parent == null ? armature.transform : bones[b.parent], false);
            t.localPosition = b.pos;
            bones[b.name] = t;
        }
        var eyes = new GameObject("SpawnEyes");
        eyes.transform.SetParent(bones["M_Head"], false);
        eyes.transform.localPosition = new Vector3(0f, 0.05f, 0.13f);
        for (int i = -1; i <= 1; i += 2)
        {
            // Where the spawner puts each eye, disc facing forward.
            var at = new GameObject(i < 0 ? "EyeLeft" : "EyeRight").transform;
            at.SetParent(eyes.transform, false);
            at.localPosition = new Vector3(0.05f * i, 0f, 0f);
            at.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        }
        var rigs = new List<Rigidbody>();
        foreach (var b in Bodies)
        {
            var body = new GameObject(b.name);
            body.transform.SetParent(bones[b.bone], false);
            var rb = body.AddComponent<Rigidbody>();
            // The head body sits at the neck, its skull sphere above; the other parts are boxes.
            if (b.name == "Head") { var skull = body.AddComponent<SphereCollider>(); skull.radius = b.size.x * 0.55f; skull.center = new Vector3(0f, 0.12f, 0f); }
            else body.AddComponent<BoxCollider>().size = b.size;
            rigs.Add(rb);
        }
        // Each shin body carries its foot's collider.
        foreach (var side in new[] { "Left", "Right" })
        {
            var foot = new GameObject("FootCollider");
            foot.transform.SetParent(rigs.First(r => r.name == "Knee_" + side).transform, false);
            foot.transform.position = bones["M_Foot_" + side].position;
            foot.AddComponent<SphereCollider>().radius = 0.08f;
        }

        var skin = new GameObject("TabsUnit");
        skin.transform.SetParent(ub.transform, false);
        var smr = skin.AddComponent<SkinnedMeshRenderer>();
        var boneList = Bones.Select(b => bones[b.name]).ToArray();
        smr.bones = boneList;
        smr.rootBone = bones["M_Hip"];
        smr.sharedMesh = BodyMesh(boneList, skin.transform, name.Contains("SKELETON") ? "Skeleton" : "TabsUnit");
        smr.sharedMaterial = new Material(Shader.Find("TFBG/SimpleVertexColorUnit")) { name = "M_Unit" };
        smr.gameObject.AddComponent<TeamColor>();

        var data = ub.AddComponent<DataHandler>();
        ub.AddComponent<RigidbodyHolder>().AllRigs = rigs.ToArray();
        data.healthHandler = ub.AddComponent<HealthHandler>();
        data.mainRig = rigs[0];
        data.hip = bones["M_Hip"];
        data.head = bones["M_Head"];
        data.footLeft = bones["M_Foot_Left"];
        data.footRight = bones["M_Foot_Right"];
        data.leftHand = bones["M_Hand_Left"];
        data.rightHand = bones["M_Hand_Right"];
        data.characterForwardObject = bones["M_Hip"];
        var rig = ub.AddComponent<UnitRig>();
        foreach (var f in new[] { ("m_head", "M_Head"), ("m_neck", "M_Neck"), ("m_shoulderLeft", "M_Arm_Left"), ("m_shoulderRight", "M_Arm_Right"),
                 ("m_armLeft", "M_Elbow_Left"), ("m_armRight", "M_Elbow_Right"), ("m_torso", "M_Torso"), ("m_wristLeft", "M_Wrist_Left"),
                 ("m_wristRight", "M_Wrist_Right"), ("m_waist", "M_Hip"), ("m_legLeft", "M_Leg_Left"), ("m_legRight", "M_Leg_Right"),
                 ("m_footLeft", "M_Foot_Left"), ("m_footRight", "M_Foot_Right") })
            Priv.Set(rig, f.Item1, bones[f.Item2]);
        var spawner = ub.AddComponent<EyeSpawner>();
        spawner.eyeObject = eyePrefab;
        spawner.eyeSets = new[] { new EyeSet { obj = eyes } };
        return ub;
    }

    private static readonly Dictionary<string, float> Girth = new Dictionary<string, float>
    {
        { "M_Hip", 0.16f }, { "M_Torso", 0.19f }, { "M_Neck", 0.06f }, { "M_Head", 0.08f }, { "Arm", 0.06f }, { "Elbow", 0.05f },
        { "Wrist", 0.045f }, { "Hand", 0.04f }, { "Leg", 0.075f }, { "Knee", 0.06f }, { "Foot", 0.05f }
    };

    /// <summary>
    /// The body skin as one connected surface: a square ring of vertices at every bone, weighted to
    /// it, joined to its parent's ring by a tube; the hands, feet and the crown of the head are
    /// closed. Bind poses are the rest pose.
    /// </summary>
    private static Mesh BodyMesh(Transform[] bones, Transform skin, string meshName)
    {
        var v = new List<Vector3>();
        var t = new List<int>();
        var w = new List<BoneWeight>();
        var ring = new Dictionary<Transform, int>();
        int Ring(Transform bone, Vector3 centre, Vector3 axis, float r, int index)
        {
            Vector3 a = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.forward : Vector3.up).normalized * r;
            Vector3 b = Vector3.Cross(axis, a).normalized * r;
            int first = v.Count;
            foreach (var p in new[] { a + b, a - b, -a - b, -a + b }) { v.Add(centre + p); w.Add(new BoneWeight { boneIndex0 = index, weight0 = 1f }); }
            return first;
        }
        void Quad(int a0, int a1, int b1, int b0) { t.AddRange(new[] { a0, b0, b1, a0, b1, a1 }); }
        void Tube(int lower, int upper) { for (int k = 0; k < 4; k++) Quad(lower + k, lower + (k + 1) % 4, upper + (k + 1) % 4, upper + k); }
        void Cap(int r0, bool flip) { if (flip) t.AddRange(new[] { r0, r0 + 2, r0 + 1, r0, r0 + 3, r0 + 2 }); else t.AddRange(new[] { r0, r0 + 1, r0 + 2, r0, r0 + 2, r0 + 3 }); }
        float GirthOf(string n) => Girth.TryGetValue(n, out var g) ? g : Girth.First(kv => n.Contains(kv.Key)).Value;

        for (int i = 0; i < bones.Length; i++)
        {
            Transform bone = bones[i], parent = bone.parent;
            Vector3 c = skin.InverseTransformPoint(bone.position);
            Vector3 axis = ring.ContainsKey(parent) ? (c - skin.InverseTransformPoint(parent.position)).normalized : Vector3.up;
            ring[bone] = Ring(bone, c, axis, GirthOf(bone.name), i);
            if (ring.ContainsKey(parent)) Tube(ring[parent], ring[bone]);
            else Cap(ring[bone], true);
            if (bone.name == "M_Head")
            {
                int crown = Ring(bone, c + Vector3.up * 0.26f, Vector3.up, 0.08f, i);
                int brow = Ring(bone, c + Vector3.up * 0.12f, Vector3.up, 0.14f, i);
                Tube(ring[bone], brow);
                Tube(brow, crown);
                Cap(crown, false);
            }
            else if (bone.childCount == 0 || bone.name.StartsWith("M_Hand") || bone.name.StartsWith("M_Foot")) Cap(ring[bone], false);
        }
        var m = new Mesh { name = meshName };
        m.vertices = v.ToArray();
        m.triangles = t.ToArray();
        m.uv = v.Select(p => new Vector2(p.x + 0.5f, p.y * 0.5f)).ToArray();
        m.boneWeights = w.ToArray();
        m.bindposes = bones.Select(b => b.worldToLocalMatrix * skin.localToWorldMatrix).ToArray();
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}

/// <summary>Builds a unit from a blueprint: the rig, the held weapons and the props.</summary>
internal static class UnitSpawner
{
    public static GameObject[] Spawn(UnitBlueprint bp, Vector3 position, Quaternion rotation, Team team, out Unit unit)
    {
        var root = new GameObject(bp.Name);
        root.transform.SetPositionAndRotation(position, rotation);
        root.transform.localScale = Vector3.one * bp.sizeMultiplier;
        // Instantiate copies the prefab's own active flag, which is set, so the copy runs under
        // the new active root even though the inactive content root keeps the original idle.
        GameObject ub = Object.Instantiate(bp.UnitBase, root.transform, false);
        ub.name = "UnitBase";
        unit = root.AddComponent<Unit>();
        unit.Team = team;
        unit.unitBlueprint = bp;
        root.AddComponent<Unity.Entities.GameObjectEntity>();
        unit.api = root.AddComponent<UnitAPI>();
        var data = ub.GetComponent<DataHandler>();
        data.unit = unit;
        data.maxHealth = data.health = bp.health;
        data.weaponHandler = root.AddComponent<WeaponHandler>();
        var holding = root.AddComponent<HoldingHandler>();
        var move = new GameObject("Movement");
        move.transform.SetParent(root.transform, false);
        move.AddComponent<MovementHandler>().multiplier = bp.movementSpeedMuiltiplier;
        unit.data = data;

        data.weaponHandler.Arm(Hold(bp.RightWeapon, data.rightHand, unit, h => holding.rightObject = h),
            Hold(bp.LeftWeapon, data.leftHand, unit, h => holding.leftObject = h));
        var fist = new GameObject("Fist");
        fist.transform.SetParent(data.rightHand, false);
        fist.AddComponent<CollisionWeapon>().damage = 12f;

        var rig = ub.GetComponent<UnitRig>();
        for (int i = 0; bp.m_props != null && i < bp.m_props.Length; i++)
        {
            if (bp.m_props[i] == null) continue;
            var item = bp.m_props[i].GetComponent<CharacterItem>();
            Transform at = SocketOf(rig, item != null ? item.GearT : UnitRig.GearType.Torso);
            GameObject prop = Object.Instantiate(bp.m_props[i], at, false);
            var pd = bp.m_propData != null && i < bp.m_propData.Length ? bp.m_propData[i] : null;
            if (pd != null) { prop.transform.localPosition += pd.m_positionOffset; prop.transform.localScale = Vector3.Scale(prop.transform.localScale, pd.m_scale); }
        }
        var spawner = ub.GetComponent<EyeSpawner>();
        if (spawner != null && spawner.eyeObject != null)
            foreach (var set in spawner.eyeSets)
                foreach (Transform at in set.obj.transform)
                    Object.Instantiate(spawner.eyeObject, at, false);
        var entity = root.GetComponent<Unity.Entities.GameObjectEntity>();
        foreach (var c in bp.MovementComponents)
            typeof(Unity.Entities.EntityManager).GetMethod("AddComponentData").MakeGenericMethod(c.GetType()).Invoke(entity.EntityManager, new object[] { entity.Entity, c });
        root.AddComponent<UnitMotor>();
        var spawned = new[] { root };
        RuntimeGarbageCollector.AddGameObjects(spawned);
        return spawned;
    }

    private static Transform SocketOf(UnitRig rig, UnitRig.GearType gear)
    {
        string field = gear == UnitRig.GearType.Head ? "m_head" : gear == UnitRig.GearType.Neck ? "m_neck" : gear == UnitRig.GearType.Shoulders ? "m_shoulderRight"
            : gear == UnitRig.GearType.Arms ? "m_armRight" : gear == UnitRig.GearType.Wrists ? "m_wristRight" : gear == UnitRig.GearType.Waist ? "m_waist"
            : gear == UnitRig.GearType.Legs ? "m_legRight" : gear == UnitRig.GearType.Feet ? "m_footRight" : "m_torso";
        return Priv.Get<Transform>(rig, field) ?? rig.transform;
    }

    private static Weapon Hold(GameObject prefab, Transform hand, Unit unit, System.Action<Holdable> holder)
    {
        if (prefab == null) return null;
        GameObject go = Object.Instantiate(prefab, hand, false);
        go.name = prefab.name;
        var h = go.GetComponent<Holdable>();
        if (h != null) { h.held = true; h.holderData = new HolderData { unit = unit }; holder(h); }
        return go.GetComponent<Weapon>();
    }
}

/// <summary>Sets and reads the private fields the game's own editor data would fill.</summary>
internal static class Priv
{
    private static System.Reflection.FieldInfo F(object o, string name)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly);
            if (f != null) return f;
        }
        throw new System.MissingFieldException(o.GetType().Name, name);
    }
    public static void Set(object o, string name, object value) => F(o, name).SetValue(o, value);
    public static T Get<T>(object o, string name) where T : class => F(o, name).GetValue(o) as T;
}
