using System;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Mirror;

namespace BigPuzzleSDK
{
    /// <summary>The intercom. Put it on a copy of the gameplay intercom.</summary>
    public class PuzzleIntercom : PuzzleVanillaCopy
    {
        public PuzzleIntercom(IntPtr ptr) : base(ptr) { }
    }

    /// <summary>A speaker for a <see cref="PuzzleIntercom"/>. Put it on a copy of the gameplay speaker.</summary>
    public class PuzzleIntercomSpeaker : PuzzleVanillaCopy
    {
        /// <summary>
        /// Required by Il2CppInterop to wrap the native object pointer.
        /// </summary>
        public PuzzleIntercomSpeaker(IntPtr ptr) : base(ptr) { }
    }
}
