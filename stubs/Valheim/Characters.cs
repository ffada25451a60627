// Stand-in for the game's characters, players, damage, AI, drops, status effects and skills (no game code; written from what src/ uses)
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Damage = 1024, NonPlayer = 2048 }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Impact }
    public enum DamageModifier { Normal }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_blockable = true;
    public bool m_dodgeable = true;
    public bool m_ranged;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public int m_statusEffectHash;

    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
        public float m_nonPlayer;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Add(DamageTypes other, int times = 1)
        {
            m_damage += other.m_damage * times; m_blunt += other.m_blunt * times; m_slash += other.m_slash * times;
            m_pierce += other.m_pierce * times; m_chop += other.m_chop * times; m_pickaxe += other.m_pickaxe * times;
            m_fire += other.m_fire * times; m_frost += other.m_frost * times; m_lightning += other.m_lightning * times;
            m_poison += other.m_poison * times; m_spirit += other.m_spirit * times;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }
}

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 50f;
    public float m_jumpForce = 10f;
    public float m_swimSpeed = 2f;
    public float m_staggerDamageFactor = 0.5f;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected Animator m_animator;
    protected BaseAI m_baseAI;
    protected bool m_run;
    protected float m_lastHealth;
    private float m_maxHealth;
    private float m_currentHealth;
    private float m_staggerDamage;
    private float m_staggerTimer;
    private int m_level = 1;
    private bool m_tamed;
    private bool m_dead;
    private HitData m_lastHit;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Init();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_maxHealth = m_health;
        m_currentHealth = m_health;
        m_lastHealth = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (c != null && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    /// <summary>
    /// A character with no net view, or an invalid one, counts as owned here. The game's check
    /// needs a valid view that this peer owns.
    /// </summary>
    public bool IsOwner() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    public bool IsPlayer() => this is Player;
    public bool IsDead() => m_dead;
    public Faction GetFaction() => m_faction;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsStaggering() => m_staggerTimer > Time.time;

    public void SetHealth(float health)
    {
        m_lastHealth = m_currentHealth;
        m_currentHealth = Mathf.Min(health, m_maxHealth);
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_dead) return;
        SetHealth(Mathf.Min(m_currentHealth + hp, m_maxHealth));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxHealth(float health, bool flashBar = true)
    {
        m_maxHealth = health;
        if (m_currentHealth > health) m_currentHealth = health;
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerDamage = 0f;
        m_staggerTimer = Time.time + 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // The damage handler runs directly on this instance with sender 0, whereas the game sends
        // it as a network call to the object's owner.
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || hit == null) return;
        Character attacker = hit.GetAttacker();
        if (this is Humanoid humanoid && hit.m_blockable && humanoid.IsBlocking() && humanoid.BlockAttack(hit, attacker)) return;
        float armor = GetBodyArmor();
        // One multiplier of 100 / (100 + armor) scales every damage type here, while the game
        // applies armor to each type with its own reduction formula. Example: 50 armor scales a
        // 30-point hit by 100/150, leaving 20.
        if (armor > 0f) hit.m_damage.Modify(100f / (100f + armor));
        m_lastHit = hit;
        if (attacker is Player && m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_attackers, m_nview.GetZDO().GetInt(ZDOVars.s_attackers) + 1);
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        if (showDamageText) DamageText.Show(this, hit);
        SetHealth(m_currentHealth - total);
        AddStaggerDamage(total * hit.m_staggerMultiplier, hit.m_dir);
        if (m_currentHealth <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage >= m_maxHealth * m_staggerDamageFactor) Stagger(forceDirection);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor()
    {
        float armor = 0f;
        if (this is Humanoid humanoid)
            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetEquippedItems())
                if (!item.IsWeapon() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) armor += item.GetArmor();
        return armor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_dead = true;
        CharacterDrop drops = GetComponent<CharacterDrop>();
        if (drops != null) drops.OnDeath();
        if (this is Player) return;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Jump()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        // The jump has no ground or stamina check here, unlike the game, where a jump needs the
        // character on the ground and costs stamina.
        if (body != null) body.velocity += Vector3.up * m_jumpForce;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSwimming(float dt)
    {
        // Each call moves straight ahead at swim speed whatever the input, while the game steers
        // swimming from the movement input.
        transform.position += transform.forward * m_swimSpeed * dt;
    }
}

public partial class Humanoid : Character
{
    public float m_blockTimer = -1f;

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;
    protected bool m_blocking;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    public bool IsBlocking() => m_blocking;

    public void SetBlocking(bool blocking)
    {
        m_blocking = blocking;
        m_blockTimer = blocking ? 0f : -1f;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem);
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
        }
        item.m_equipped = true;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        SetupVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) UnequipItem(item, false);
    }

    protected void SetupVisEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetRightItem(m_rightItem);
        m_visEquipment.SetLeftItem(m_leftItem);
        m_visEquipment.SetRightBackItem(m_hiddenRightItem);
        m_visEquipment.SetLeftBackItem(m_hiddenLeftItem);
        m_visEquipment.SetHelmetItem(m_helmetItem);
        m_visEquipment.SetChestItem(m_chestItem);
        m_visEquipment.SetLegItem(m_legItem);
        m_visEquipment.SetShoulderItem(m_shoulderItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData shield = m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : m_rightItem;
        if (shield == null) return false;
        // There is no parry timing or stamina cost here, while the game uses the block timer for
        // parries and spends stamina on each block. Example: power 20 against a 30-point hit
        // scales it by 10/30, leaving 10, and the method returns false.
        float power = shield.GetBlockPower(0f);
        float total = hit.GetTotalDamage();
        if (power >= total)
        {
            hit.m_damage.Modify(0f);
            return true;
        }
        hit.m_damage.Modify((total - power) / total);
        return false;
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public int m_comfortLevel = 1;
    public bool m_enableAutoPickup = true;
    public float m_autoPickupRange = 2f;

    private float m_stamina;
    private float m_maxStamina;
    private float m_eitr;
    private float m_maxEitr;
    private bool m_crouchToggled;
    private bool m_inAttack;
    private bool m_inDodge;
    private bool m_mouseLookForward;
    private readonly List<Food> m_foods = new List<Food>();

    [Serializable]
    public partial class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        if (string.IsNullOrEmpty(m_name)) m_name = "Player";
        UpdateFood(0f, true);
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        SetupVisEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!IsOwner()) return;
        TakeInput();
        if (m_blocking) m_blockTimer += Time.deltaTime;
        UpdateFood(Time.deltaTime, false);
        if (m_enableAutoPickup) AutoPickup();
    }

    private void AutoPickup()
    {
        foreach (ItemDrop drop in FindObjectsOfType<ItemDrop>())
            if (drop.m_autoPickup && Vector3.Distance(drop.transform.position, transform.position) < m_autoPickupRange) Pickup(drop.gameObject, false, true);
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public long GetPlayerID() => ZDOMan.GetSessionID();
    public string GetPlayerName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        // Only the inventory screen blocks input here. The game's check also covers other open
        // menus, text entry and the console.
        return !InventoryGui.IsVisible();
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item)) return false;
        if (item.m_dropPrefab == null && ObjectDB.instance != null) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go));
        if (!m_inventory.AddItem(item)) return false;
        if (autoequip && item.IsEquipable() && m_inventory.ContainsItem(item)) EquipItem(item);
        go.SetActive(false);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        return true;
    }

    public bool IsCrouching() => m_crouchToggled;
    public void SetCrouch(bool crouch) => m_crouchToggled = crouch;
    public bool InAttack() => m_inAttack;
    public bool InDodge() => m_inDodge;
    public void SetMouseLookForward(bool forward = true) => m_mouseLookForward = forward;

    public void SetInventorySize(int height)
    {
        m_inventory.SetSize(m_inventory.GetWidth(), height);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;

    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);

    public void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxStamina(float stamina)
    {
        m_maxStamina = stamina;
        m_stamina = Mathf.Min(m_stamina, stamina);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxEitr(float eitr)
    {
        m_maxEitr = eitr;
        m_eitr = Mathf.Min(m_eitr, eitr);
    }

    public List<Food> GetFoods() => m_foods;
    public float GetBaseFoodHP() => m_baseHP;

    public bool EatFood(ItemDrop.ItemData item, float health, float stamina, float eitr, float time)
    {
        m_foods.Add(new Food { m_name = item.m_shared.m_name, m_item = item, m_time = time, m_health = health, m_stamina = stamina, m_eitr = eitr });
        UpdateFood(0f, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFood(float dt, bool forceUpdate)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time <= 0f)
            {
                m_foods.RemoveAt(i);
                forceUpdate = true;
            }
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        SetMaxStamina(stamina);
        SetMaxEitr(eitr);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStealthFactor() => m_crouchToggled ? 0.5f : 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetComfortLevel() => m_comfortLevel;

    /// <summary>
    /// Every equipment modifier here is fixed at 0, whereas the game sums them from the equipped
    /// items.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentDodgeStaminaModifier() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentBlockStaminaModifier() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentJumpStaminaModifier() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentSwimStaminaModifier() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentRunStaminaModifier() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentEitrRegenModifier() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentMovementModifier() => 0f;
}

public partial class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look = false)
    {
        return m_character == null || m_character.TakeInput();
    }
}

public partial class BaseAI : MonoBehaviour
{
    protected Character m_character;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public bool IsEnemy(Character other)
    {
        if (m_character == null || other == null || other == m_character) return false;
        if (m_character.IsTamed()) return other.GetFaction() != Character.Faction.Players && !other.IsTamed();
        if (other.IsTamed()) return m_character.GetFaction() != Character.Faction.Players;
        return m_character.GetFaction() != other.GetFaction();
    }
}

public partial class MonsterAI : BaseAI
{
    public float m_viewRange = 30f;

    private Character m_targetCreature;
    private GameObject m_follow;
    private bool m_despawnInDay = true;
    private bool m_eventCreature;

    public Character GetTargetCreature() => m_targetCreature;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public void SetDespawnInDay(bool despawn) => m_despawnInDay = despawn;
    public void SetEventCreature(bool eventCreature) => m_eventCreature = eventCreature;

    public void MakeTame()
    {
        m_character.SetTamed(true);
        m_targetCreature = null;
    }

    private void Update()
    {
        if (m_character == null || m_character.IsDead()) return;
        UpdateTarget(m_character as Humanoid, Time.deltaTime, out bool canHearTarget, out bool canSeeTarget);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        Character best = null;
        // The nearest living enemy within view range is picked by distance alone, and both out
        // flags just mean one was found. The game also checks line of sight and noise before a
        // target is noticed.
        float bestDist = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(c)) continue;
            float dist = Vector3.Distance(c.transform.position, transform.position);
            if (dist < bestDist) { bestDist = dist; best = c; }
        }
        m_targetCreature = best;
        canSeeTarget = best != null;
        canHearTarget = best != null;
        return best != null;
    }
}

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    public void OnDeath()
    {
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            ItemDrop item = drop.m_prefab.GetComponent<ItemDrop>();
            if (item == null || amount <= 0) continue;
            ItemDrop.ItemData data = item.m_itemData.Clone();
            data.m_dropPrefab = drop.m_prefab;
            ItemDrop.DropItem(data, amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();

    public int NameHash() => name.GetStableHashCode();
}

public partial class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    private readonly Character m_character;
    private readonly Dictionary<int, float> m_effects = new Dictionary<int, float>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public bool AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int ttlOverride = -1)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        // With no override and no positive ttl, the effect lasts 10 s here, while in the game a
        // ttl of 0 means the effect never runs out. Only an expiry time is stored, so no effect
        // object is created or updated.
        float ttl = ttlOverride > 0 ? ttlOverride : se != null && se.m_ttl > 0f ? se.m_ttl : 10f;
        if (m_effects.ContainsKey(nameHash) && !resetTime) return false;
        m_effects[nameHash] = Time.time + ttl;
        return true;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return m_effects.TryGetValue(nameHash, out float until) && until > Time.time;
    }

    public void RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        m_effects.Remove(nameHash);
    }
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows }
}

[Serializable]
public partial class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_follow;
        public bool m_scale;
        public string m_childTransform = "";
    }
}
