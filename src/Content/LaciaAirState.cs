/*
 * Lists four phases of vertical movement: grounded, rising, falling and landing.
 */
using System;
using Lacia.Content;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using Object=UnityEngine.Object;

namespace Lacia.Content;
public enum LaciaAirState{Grounded,Rising,Falling,Landing}
