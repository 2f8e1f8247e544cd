/*
 * A creator's MonoBehaviour with public fields of many Unity and plain types, which Start prints
 * on one log line, using '-' for a missing reference and empty brackets for a null array or list.
 * With winTwice set and an sdk given, Start then wins the puzzle twice and logs a warning with
 * IsWon. Update prints once, on its second call. The Say overloads log which one the argument's
 * type picked, and Fail throws. Settings is a plain class beside it.
 */
using System;
using System.Collections.Generic;
using BigPuzzleSDK;
using UnityEngine;

namespace CreatorScripts
{
    public enum Mood { Calm, Happy }

    /// <summary>A creator's script: says what it was given, answers event calls, and can win its puzzle.</summary>
    public class Probe : MonoBehaviour
    {
        public string text;
        public bool flag;
        public int number;
        public Mood mood;
        public float size;
        public Vector2 v2;
        public Vector3 v3;
        public Vector4 v4;
        public Quaternion turn;
        public Color tint;
        public GameObject thing;
        public Renderer look;
        public PuzzleSDK sdk;
        public Texture2D picture;
        public AudioClip clip;
        public int[] numbers;
        public List<string> words;
        private string secret;
        public float Speed { get; set; }
        public bool winTwice;
        private int updates;

        public Probe(IntPtr ptr) : base(ptr) { }

        private void Start()
        {
            Debug.Log($"{GetType().FullName} on {name}: {text} {flag} {number} {mood} {size} {v2} {v3} {v4} {turn} {tint} "
                + $"{(thing != null ? thing.name : "-")} {(look != null ? look.GetType().Name : "-")} {(sdk != null ? "sdk" : "-")} "
                + $"{(picture != null ? picture.name : "-")} {(clip != null ? clip.name : "-")} [{string.Join(",", numbers ?? new int[0])}] "
                + $"[{string.Join(",", words ?? new List<string>())}] {secret} {Speed}");
            // Returns unless winTwice is set and sdk is given.
            if (!winTwice || sdk == null) return;
            sdk.Win();
            sdk.Win();
            Debug.LogWarning("won: " + sdk.IsWon);
        }

        private void Update()
        {
            // Prints on the second Update only; later calls count past 2.
            if (++updates == 2) print(name + " updated");
        }

        public void Say() => Debug.Log(name + " says nothing");
        public void Say(int value) => Debug.Log(name + " says int " + value);
        public void Say(float value) => Debug.Log(name + " says float " + value);
        public void Say(string value) => Debug.Log(name + " says " + value);
        public void Say(bool value) => Debug.Log(name + " says bool " + value);
        /// <summary>
        /// A null object is logged as "null".
        /// </summary>
        public void Say(GameObject value) => Debug.Log(name + " says object " + (value != null ? value.name : "null"));
        /// <summary>
        /// Always throws InvalidOperationException("no good").
        /// </summary>
        public void Fail() => throw new InvalidOperationException("no good");
    }

    /// <summary>Not a MonoBehaviour.</summary>
    public class Settings
    {
        public string greeting;
    }
}
