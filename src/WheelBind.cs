/*
 * Lists three left-stick input choices, with fixed values 0, 1 and 2.
 */
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using BoneLib;
using BoneLib.BoneMenu;

namespace Dalvanix
{
    internal enum WheelBind{LeftX=0,LeftY=1,LeftStickClick=2}
}
