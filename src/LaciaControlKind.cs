/*
 * Enumerates seven control kinds, from stun, freeze and shock through pain and root to silence and
 * an inventory lock.
 */
using System;
using Lacia.Content;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Object=UnityEngine.Object;

namespace Lacia.RoR2Mod;
public enum LaciaControlKind
{
    Stun,
    Freeze,
    Shock,
    Pain,
    Root,
    Silence,
    InventoryLock
}
