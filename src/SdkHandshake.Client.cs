using System;
using Mirror;
using UnityEngine;

namespace BigPuzzleSDK
{
    /// <summary>
    /// The client's half of the handshake: it notices the host's beacon, answers it with this PC's SDK and
    /// puzzles, and takes the host's list in return.
    /// </summary>
    internal static partial class SdkHandshake
    {
        private const int FallbackTries = 5;

        /// <summary>
        /// Answers each new beacon value once, AnswerDelay after it is seen. Until the host's list arrives,
        /// the answer is also sent a few times without a beacon, in case the beacon never reaches this PC.
        /// </summary>
        private static void ClientTick()
        {
            var conn = NetworkClient.active ? NetworkClient.connection : null;
            if (conn == null)
            {
                wasConnected = false;
                return;
            }
            float now = Time.unscaledTime;
            if (!wasConnected)
            {
                // A new connection: the puzzles built for an earlier host no longer stand for this one.
                wasConnected = true;
                connectedAt = now;
                gotHostList = false;
                reportedWaiting = false;
                reportedWaiting5 = false;
                answeredOn = IntPtr.Zero;
                answerAt = 0;
                fallbackTries = 0;
                nextFallback = now + 1f;
                if (BigPuzzleEditor.instance != null) BigPuzzleEditor.instance.ForgetBuilt();
            }
            if (now < nextClientCheck) return;
            nextClientCheck = now + 0.1f;

            EnsureHandler(NetworkClient.handlers, ref clientHandler, OnHostList);

            // A beacon value not yet answered on this connection is answered after a short delay.
            if (beacon != null && beacon.TryGet(out int value) && (answeredOn != conn.Pointer || value != answeredValue))
            {
                if (answerAt == 0 || value != pendingValue)
                {
                    pendingValue = value;
                    answerAt = now + AnswerDelay;
                }
                if (now >= answerAt)
                {
                    Send(conn, Describe());
                    answeredOn = conn.Pointer;
                    answeredValue = pendingValue;
                    answerAt = 0;
                }
            }

            if (!worldLoaded || gotHostList) return;
            if (fallbackTries < FallbackTries && now >= nextFallback)
            {
                fallbackTries++;
                nextFallback = now + 2f * fallbackTries;
                Send(conn, Describe());
            }
            if (!reportedWaiting && now - connectedAt > 10f)
            {
                reportedWaiting = true;
                Plugin.log.LogInfo("[SDK] still waiting for the host's list of puzzles.");
            }
            if (!reportedWaiting5 && fallbackTries >= FallbackTries && now >= nextFallback)
            {
                reportedWaiting5 = true;
                Plugin.log.LogWarning("[SDK] the host never sent its list of puzzles: it probably doesn't have the SDK, so no puzzles are built here.");
            }
        }

        /// <summary>
        /// Puts the handler into the table under the message id, again whenever the table lost it (the
        /// game clears its handlers on a new connection).
        /// </summary>
        internal static void EnsureHandler(Il2CppSystem.Collections.Generic.Dictionary<ushort, NetworkMessageDelegate> handlers,
            ref NetworkMessageDelegate cached, Action<NetworkConnection, NetworkReader, int> handler, ushort id = MessageId)
        {
            try
            {
                if (cached != null && handlers.TryGetValue(id, out var present) && present != null && present.Pointer == cached.Pointer) return;
                cached = handler;
                handlers[id] = cached;
            }
            catch (Exception e)
            {
                if (reportedRegister) return;
                reportedRegister = true;
                Plugin.log.LogWarning($"[SDK] could not listen for message {id}: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>On the host: whether the player on this connection answered with this PC's SDK version.</summary>
        internal static bool HasSameVersion(int connectionId) =>
            players.TryGetValue(connectionId, out var player) && player.answer != null
            && Parse(player.answer, out var theirs, out _) && Parse(Describe(), out var mine, out _) && theirs == mine;
    }
}
