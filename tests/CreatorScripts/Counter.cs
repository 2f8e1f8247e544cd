/*
 * A creator's MonoBehaviour holding synced ints, a bool, strings, a dictionary, and plain and
 * string-carrying events, which logs every change or firing so that tests can read the sync from
 * the game log. The constructor hooks a handler on each one before anything runs, and Start makes
 * one more, late, and sets it to 5. Bump changes every variable once, Long writes a
 * 20,000-character motto, and Spam fires shout 40 times in a row. Misordered builds its two synced
 * strings in one order on the host and the other order on a client.
 */
using System;
using BigPuzzleSDK;
using UnityEngine;

namespace CreatorScripts
{
    /// <summary>A creator's script with synced variables: it says every change, and event calls change them.</summary>
    public class Counter : MonoBehaviour
    {
        private readonly SyncedInt score = new SyncedInt("score");
        private readonly SyncedBool lit = new SyncedBool("lit");
        private readonly SyncedEvent ring = new SyncedEvent("ring");
        private readonly SyncedString motto = new SyncedString("motto", "none");
        private readonly SyncedDict table = new SyncedDict("table");
        private readonly SyncedEvent<string> shout = new SyncedEvent<string>("shout");
        private SyncedInt late;

        public Counter(IntPtr ptr) : base(ptr)
        {
            score.Changed += v => Debug.Log("score " + v);
            lit.Changed += v => Debug.Log("lit " + v);
            ring.Fired += v => Debug.Log("ring " + v);
            // Long texts are logged as their length: Long's motto gives "motto 20000 characters".
            motto.Changed += v => Debug.Log("motto " + (v.Length > 20 ? v.Length + " characters" : v));
            table.Changed += k => Debug.Log("table " + k + "=" + table.Get(k));
            shout.Fired += v => Debug.Log("shout " + v);
            // The sender argument is left out of the message.
            shout.FiredFromClient += (p, v) => Debug.Log("shout from a client: " + v);
        }

        private void Start()
        {
            // Made in Start, after the constructor has built the others.
            late = new SyncedInt("late");
            late.Changed += v => Debug.Log("late " + v);
            late.Set(5);
        }

        public void Bump()
        {
            score.Add(1);
            lit.Set(!lit.Value);
            ring.Fire(score.Value);
            motto.Set("motto " + score.Value);
            table.Set("k", score.Value.ToString());
            shout.Fire("hi");
        }

        public void Long() => motto.Set(new string('x', 20000));

        public void Spam()
        {
            for (int i = 0; i < 40; i++) shout.Fire("spam");
        }
    }

    /// <summary>Makes its variables in another order on the host than on a client.</summary>
    public class Misordered : MonoBehaviour
    {
        private readonly SyncedString first, second;

        public Misordered(IntPtr ptr) : base(ptr)
        {
            if (Mirror.NetworkServer.active) { first = new SyncedString("a"); second = new SyncedString("b"); }
            else { second = new SyncedString("b"); first = new SyncedString("a"); }
        }

        public void Write() { first.Set("1"); second.Set("2"); }
    }
}
