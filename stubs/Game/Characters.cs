// Stand-in for Valheim's characters: Character, Humanoid, Player, Skills, SEMan, StatusEffect,
// ZSyncAnimation and Attack. Health, stamina, skills, equipment, look and messages are plain state.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    // Maximum health; the current health starts there.
    public float m_health = 100f;
    public float m_eyeHeight = 1.6f;
    public ZNetView m_nview;
    private float m_hp;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hp = m_health;
    }

    public virtual bool IsPlayer() => false;
    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_health;
    public void SetHealth(float health) => m_hp = Mathf.Clamp(health, 0f, GetMaxHealth());
    public bool IsDead() => m_hp <= 0f;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * m_eyeHeight;

    // Characters without a stamina pool can always act.
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    // Chop and pickaxe damage don't hurt characters (GetTotalDamage leaves them out).
    public virtual void Damage(HitData hit)
    {
        if (IsDead()) return;
        float damage = hit.m_damage.GetTotalDamage();
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
        if (DamageText.instance != null) DamageText.instance.ShowText(HitData.DamageModifier.Normal, hit.m_point, damage);
        // A dead creature is removed; a dead player stays (IsDead).
        if (IsDead() && !IsPlayer())
        {
            if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
            else Destroy(gameObject);
        }
    }
}

public class Humanoid : Character
{
    // Attack input: a click waits in m_attack until an attack starts or the queue timer runs out.
    public bool m_attack;
    public bool m_attackHold;
    public float m_queuedAttackTimer;
    public bool m_blocking;
    public ZSyncAnimation m_zanim;
    // The attack under way (the last one started) and whether it was the secondary one.
    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_zanim = GetComponent<ZSyncAnimation>();
        if (m_zanim == null) m_zanim = gameObject.AddComponent<ZSyncAnimation>();
        m_inventory = new Inventory(8, 4);
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    // The weapon in the right hand; null when unarmed.
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    // Weapons, tools and torches go to the right hand; other gear (armor) is worn, one item per type.
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem);
                m_rightItem = item;
                break;
            default:
                foreach (var other in m_inventory.GetAllItems())
                    if (other != item && other.m_equipped && other.m_shared.m_itemType == item.m_shared.m_itemType) other.m_equipped = false;
                break;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        item.m_equipped = false;
    }

    // Items that left the inventory are no longer held.
    private void OnInventoryChanged()
    {
        if (m_rightItem != null && !m_inventory.ContainsItem(m_rightItem)) UnequipItem(m_rightItem);
    }

    // Starts the attack of the current weapon (unarmed: a free attack), paying its stamina.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack : new Attack { m_attackStamina = 0f };
        if (attack.m_attackStamina > 0f && !HaveStamina(attack.m_attackStamina)) return false;
        UseStamina(attack.m_attackStamina);
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        // The queued click is used up.
        m_attack = false;
        m_queuedAttackTimer = 0f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsBlocking()
    {
        if (!m_blocking) return false;
        return GetCurrentWeapon() != null;
    }

    // A block takes off up to the block power of the weapon.
    public override void Damage(HitData hit)
    {
        if (IsBlocking())
        {
            ItemDrop.ItemData blocker = GetCurrentWeapon();
            float total = hit.m_damage.GetTotalDamage();
            if (total > 0f)
            {
                float kept = Mathf.Max(0f, total - blocker.m_shared.m_blockPower) / total;
                hit.m_damage.m_damage *= kept; hit.m_damage.m_blunt *= kept; hit.m_damage.m_slash *= kept;
                hit.m_damage.m_pierce *= kept; hit.m_damage.m_fire *= kept; hit.m_damage.m_frost *= kept;
                hit.m_damage.m_lightning *= kept; hit.m_damage.m_poison *= kept; hit.m_damage.m_spirit *= kept;
            }
        }
        base.Damage(hit);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    // How long a click waits for its attack to start.
    public const float AttackQueueTime = 0.5f;

    public string m_playerName = "Player";
    public float m_maxStamina = 100f;
    public float m_stamina = 100f;
    // Look angles in degrees: yaw around up (0 = +Z), pitch positive downwards.
    public float m_lookYaw;
    public float m_lookPitch;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    // Every message shown to this player, localised, oldest first.
    public List<(MessageHud.MessageType type, string text)> m_messages = new List<(MessageHud.MessageType, string)>();
    private Skills m_skills;
    private SEMan m_seman;

    // The first player owned by this client becomes the local one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_skills = new Skills(this);
        m_seman = new SEMan();
        m_stamina = m_maxStamina;
        m_lookYaw = transform.rotation.eulerAngles.y;
        s_players.Add(this);
        if (m_localPlayer == null && (m_nview == null || m_nview.IsOwner())) m_localPlayer = this;
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // The local player's controls: left click attacks, middle click the secondary attack, the right
    // button held blocks, the mouse turns the look.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer) return;
        if (m_queuedAttackTimer > 0f)
        {
            m_queuedAttackTimer -= Time.deltaTime;
            if (m_queuedAttackTimer <= 0f) { m_queuedAttackTimer = 0f; m_attack = false; }
        }
        if (!TakeInput())
        {
            m_attackHold = false;
            m_blocking = false;
            return;
        }
        m_attackHold = Input.GetMouseButton(0);
        if (Input.GetMouseButtonDown(0))
        {
            m_attack = true;
            m_queuedAttackTimer = AttackQueueTime;
            StartAttack(null, false);
        }
        if (Input.GetMouseButtonDown(2)) StartAttack(null, true);
        m_blocking = Input.GetMouseButton(1);
        SetMouseLook(new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")));
    }

    // Called by the game (here: the host) when the player has spawned: it stands at full health and stamina.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
    }

    // Turns the look by a mouse movement in degrees (x: right, y: up); the body follows the yaw.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        if (mouseLook.x == 0f && mouseLook.y == 0f) return;
        m_lookYaw = Mathf.Repeat(m_lookYaw + mouseLook.x, 360f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
    }

    public Quaternion GetLookRotation() => Quaternion.Euler(m_lookPitch, m_lookYaw, 0f);

    // Looks along a direction (the camera follows); the body turns to its yaw.
    public void SetLookDir(Vector3 dir)
    {
        if (dir.sqrMagnitude < 1e-8f) return;
        dir.Normalize();
        m_lookYaw = Mathf.Repeat(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 360f);
        m_lookPitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg, -89f, 89f);
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
    }

    // False while a game window (the inventory) takes the input.
    public bool TakeInput() => !InventoryGui.IsVisible();

    public override bool IsPlayer() => true;
    public Skills GetSkills() => m_skills;
    public SEMan GetSEMan() => m_seman;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public override void UseStamina(float stamina) => m_stamina = Mathf.Clamp(m_stamina - stamina, 0f, m_maxStamina);

    public string GetPlayerName() => m_playerName;

    // Shows a message: printed to the console and kept in m_messages.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        string text = Localization.instance != null ? Localization.instance.Localize(msg) : msg;
        if (amount > 0) text += " x" + amount;
        m_messages.Add((type, text));
        System.Console.WriteLine($"[{m_playerName}] {type}: {text}");
    }

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) =>
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount);

    // Known recipes are kept by the crafted item's name.
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public void AddKnownRecipe(Recipe recipe)
    {
        string name = recipe.m_item.m_itemData.m_shared.m_name;
        if (m_knownRecipes.Add(name)) Message(MessageHud.MessageType.TopLeft, "$msg_newrecipe: " + name);
    }
}

public class Skills
{
    public enum SkillType { None = 0, Clubs = 3, Axes = 7, Pickaxes = 12, WoodCutting = 13, Farming = 14, Crafting = 15 }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;

        // XP for the next level: (level + 1) * 10, so level 0 -> 1 needs 10 XP and 10 -> 11 needs 110.
        public float GetNextLevelRequirement() => (Mathf.Floor(m_level) + 1f) * 10f;
    }

    public const float MaxLevel = 100f;
    private readonly Player m_player;
    private readonly Dictionary<SkillType, Skill> m_skills = new Dictionary<SkillType, Skill>();

    public Skills(Player player) { m_player = player; }

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skills.TryGetValue(skillType, out Skill skill)) m_skills[skillType] = skill = new Skill { m_type = skillType };
        return skill;
    }

    // Adds XP; each full requirement gives a level (up to 100).
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || factor <= 0f) return;
        Skill skill = GetSkill(skillType);
        if (skill.m_level >= MaxLevel) return;
        skill.m_accumulator += factor;
        while (skill.m_level < MaxLevel && skill.m_accumulator >= skill.GetNextLevelRequirement())
        {
            skill.m_accumulator -= skill.GetNextLevelRequirement();
            skill.m_level = Mathf.Floor(skill.m_level) + 1f;
            m_player?.Message(MessageHud.MessageType.TopLeft, $"$msg_skillup {skillType}: {skill.m_level}");
        }
    }

    // Console cheat (raiseskill <name> <value>): adds value to the level, within 0..100.
    public void CheatRaiseSkill(string name, float value)
    {
        if (!Enum.TryParse(name, true, out SkillType skillType) || skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, MaxLevel);
        skill.m_accumulator = 0f;
        System.Console.WriteLine($"Навык {skillType} = {skill.m_level}");
    }
}

// Status effects a character carries; only their skill bonus matters here.
public class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    // An effect of the same name is replaced.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect)
    {
        m_statusEffects.RemoveAll(se => se == null || se.name == statusEffect.name);
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySkillLevel(skill, ref level);
    }
}

public class StatusEffect : ScriptableObject
{
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;

    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel == skill) level += m_skillLevelModifier;
    }
}

// The animator sync: triggers set on the character, in order.
public class ZSyncAnimation : MonoBehaviour
{
    public List<string> m_triggers = new List<string>();

    public void SetTrigger(string name) => m_triggers.Add(name);
}

[Serializable]
public class Attack
{
    public float m_attackStamina = 10f;
}
