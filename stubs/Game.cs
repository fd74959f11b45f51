// Stand-in for the game's own types that src/ uses (ItemEquippable; Gear; Player; GameData), with
// its plain reload: TryTriggerReloadAnimationSequence refuses when already reloading, when the clip
// is full or the reserve is empty; else it reads ReloadTime once and plays the part's reload
// sequence. When the time is up, the weapon's Update refills the clip from its owner's backpack.
// The methods that Harmony patches are not inlined.
using System;
using System.Runtime.CompilerServices;
using GameData;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using UnityEngine;
using Sequence = Il2CppSystem.Collections.Generic.List<GameData.WeaponAnimSequenceItem>;

/// <summary>
/// The countdown is held in m_reloadLeft and IsReloading, which the trigger sets and Update clears,
/// so a trigger during a reload is refused. The refill first sets the slot's BulletClipSize to
/// ClipSize, so GetClipBulletsFromPack takes at most the missing rounds: clip 3, size 10 and pack 5
/// give clip 8 and pack 0.
/// </summary>
public class ItemEquippable : MonoBehaviour
{
    public bool IsReloading;
    public Gear.GearPartHolder GearPartHolder;

    /// <summary>
    ///  最近一次播放的动画序列速度（代替动画器，给宿主读）。
    /// </summary>
    public float SequenceTimeScale;

    /// <summary>
    ///  这次换弹还剩的时间，按帧的 deltaTime 扣减。
    /// </summary>
    protected float m_reloadLeft;

    public virtual int GetCurrentClip() => 0;
    public virtual int GetMaxClip() => 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryTriggerReloadAnimationSequence()
    {
        var weapon = TryCast<Gear.BulletWeapon>();
        if (IsReloading || weapon == null || weapon.ClipIsFull() || weapon.AmmoSlot.BulletsInPack < 1)
            return false;

        IsReloading = true;
        m_reloadLeft = weapon.ReloadTime;
        var sequence = GearPartHolder?.ReloadSequence;
        if (sequence != null)
            DoItemAnimationSequence(sequence, 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoItemAnimationSequence(Sequence sequence, float timeScale) => SequenceTimeScale = timeScale;
}

namespace Gear
{
    public class BulletWeapon : ItemEquippable
    {
        public PlayerAgent Owner;
        public string PublicName;
        public int ClipSize;
        public AmmoType AmmoType;
        public ArchetypeDataBlock ArchetypeData;
        public ItemDataBlock ItemDataBlock;

        /// <summary>
        ///  原版换弹时长（ReloadTime 的来源）。
        /// </summary>
        public float DefaultReloadTime;
        public int m_clip;

        public bool m_isWielded => Owner.Inventory.WieldedItem == this;

        public float ReloadTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => DefaultReloadTime;
        }

        internal InventorySlotAmmo AmmoSlot => Owner.Backpack.AmmoStorage.GetInventorySlotAmmo(AmmoType);

        public override int GetCurrentClip() => m_clip;
        public override int GetMaxClip() => ClipSize;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ClipIsFull() => m_clip >= ClipSize;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetCurrentClipRel() => (float)m_clip / ClipSize;

        protected void Update()
        {
            if (!IsReloading) return;
            m_reloadLeft -= Time.deltaTime;
            if (m_reloadLeft > 0f) return;

            IsReloading = false;
            // 弹药槽按这把枪的容量补。
            AmmoSlot.BulletClipSize = ClipSize;
            m_clip = Owner.Backpack.AmmoStorage.GetClipBulletsFromPack(m_clip, AmmoType);
        }
    }

    public class Shotgun : BulletWeapon
    {
    }

    public class GearPartHolder
    {
        public GearFrontPartDataBlock FrontData;
        public GearStockPartDataBlock StockData;

        /// <summary>
        ///  front 有换弹序列时用 front 的，否则用 stock 的。
        /// </summary>
        internal Sequence ReloadSequence
            => FrontData?.ReloadSequence?.Count > 0 ? FrontData.ReloadSequence : StockData?.ReloadSequence;
    }
}

namespace Player
{
    public enum AmmoType
    {
        Standard,
        Special,
        Class
    }

    public class PlayerAgent
    {
        public PlayerInventoryBase Inventory = new();

        /// <summary>
        ///  这名玩家的背包。
        /// </summary>
        public PlayerBackpack Backpack = new();

        public bool IsLocallyOwned => this == PlayerManager.GetLocalPlayerAgent();
    }

    public class PlayerInventoryBase
    {
        public ItemEquippable WieldedItem;
    }

    public static class PlayerManager
    {
        /// <summary>
        ///  本机玩家，由宿主设置。
        /// </summary>
        public static PlayerAgent LocalPlayer;

        public static PlayerAgent GetLocalPlayerAgent() => LocalPlayer;
    }

    public class PlayerBackpack
    {
        public PlayerAmmoStorage AmmoStorage = new();
    }

    public static class PlayerBackpackManager
    {
        public static PlayerBackpack LocalBackpack => PlayerManager.GetLocalPlayerAgent()?.Backpack;
    }

    public class InventorySlotAmmo
    {
        public int BulletsInPack;
        public int BulletClipSize;
    }

    public class PlayerAmmoStorage : Il2CppObjectBase
    {
        private readonly InventorySlotAmmo[] m_slots = { new(), new(), new() };

        public InventorySlotAmmo GetInventorySlotAmmo(AmmoType ammoType) => m_slots[(int)ammoType];

        /// <summary>
        ///  从备弹补满弹匣，返回补后的弹匣数。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetClipBulletsFromPack(int currentClip, AmmoType ammoType)
        {
            var slot = GetInventorySlotAmmo(ammoType);
            int taken = Math.Min(Math.Max(slot.BulletClipSize - currentClip, 0), slot.BulletsInPack);
            slot.BulletsInPack -= taken;
            return currentClip + taken;
        }
    }
}

namespace GameData
{
    public class WeaponAnimSequenceItem
    {
    }

    public class GameDataBlockBase
    {
        public string name;
    }

    public class ArchetypeDataBlock : GameDataBlockBase
    {
        public int ShotgunBulletCount;
    }

    public class ItemDataBlock : GameDataBlockBase
    {
        public string publicName;
    }

    public class GearFrontPartDataBlock : GameDataBlockBase
    {
        public Sequence ReloadSequence;
    }

    public class GearStockPartDataBlock : GameDataBlockBase
    {
        public Sequence ReloadSequence;
    }
}
