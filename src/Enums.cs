/*
 * Holds the plugin's named choices: kinds of weapon, alert colours ending in a Custom choice, and
 * kinds of note, whose only member is Rule_break.
 */
namespace EasierAdmin
{
    // Weapon types, in the order KindOf returns them.
    public enum WeaponKind
    {
        Musket, Long_rifle, Rifle, Carbine, Blunderbuss, Pistol, Axe_or_hammer, Fun_item, Sword, Pike_or_halberd, Knife,
        WW1_rifle_no_bayonet, WW1_rifle, WW1_shotgun, WW1_revolver, WW1_smoke_grenade, WW1_grenade, WW1_sword,
        WW1_trench_club, WW1_knife, WW1_shovel
    }

    public enum AlertColor { Yellow, Orange, Red, Pink, Purple, Blue, Cyan, Green, White, Custom }

    public enum NoteKind { Rule_break }
}
