// Stand-in for the player at the keyboard: each command is a player's or the game's own action on the
// game's objects (keys, waiting, looking at an object), never a call into a plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandInGame
{
    internal class Commands
    {
        /// <summary>The message that carries a client player's action to the host.</summary>
        internal const ushort PlayerAction = 21;

        private static readonly HashSet<string> actions = new HashSet<string> { "press", "poke", "hold", "release", "pickup", "drop", "pin", "sit", "look", "stand", "walk", "write" };

        private readonly ManualLogSource log;
        private GameObject actingPlayer;

        internal Commands(ManualLogSource log) { this.log = log; }

        /// <summary>On the host: a client player's action, carried out as that player.</summary>
        internal void RunAs(Mirror.NetworkIdentity player, string line)
        {
            if (player == null) return;
            actingPlayer = player.gameObject;
            try { Run(line); }
            finally { actingPlayer = null; }
        }

        /// <summary>Carries out one command; false for quit.</summary>
        internal bool Run(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return true;
            string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            try
            {
                // A client's action goes to the host, which carries it out, as the game's commands do.
                if (actions.Contains(words[0]) && Mirror.NetworkClient.active && !Mirror.NetworkServer.active
                    && World.Find(rest)?.GetComponent<UnityEngine.UI.Button>() == null)
                {
                    var w = new Mirror.NetworkWriter();
                    w.WriteUShort(PlayerAction);
                    w.WriteString(line);
                    Mirror.NetworkClient.Send(w.ToArraySegment());
                    if (words[0] != "walk") { Program.Step(); return true; }
                }
                switch (words[0])
                {
                    case "quit": return false;
                    case "wait": Program.Wait(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                    case "key": Key(rest); break;
                    case "show": Show(rest); break;
                    case "walk": Walk(rest); break;
                    case "press":
                    case "poke": Press(rest); break;
                    case "password": Password(rest); break;
                    case "hold": Me.HoldSwitch(At<PeckSwitch>(rest)); break;
                    case "release": Me.ReleaseSwitch(); break;
                    case "pickup": Me.PickUp(At<Prop>(rest)); break;
                    case "drop": Me.Drop(); break;
                    case "pin": if (!Me.PutIn(At<PropHome>(rest))) log.LogInfo($"the held prop does not go into '{rest}'"); break;
                    case "sit":
                    case "look": Me.Sit(At<PlayerPose>(rest)); break;
                    case "stand": Me.Stand(); break;
                    case "use": Use(rest != "up"); break;
                    case "volume": Volume(rest); break;
                    case "write": Write(rest); break;
                    case "save": SaveManager.instance.WriteCurrentSaveData(); break;
                    case "delete-save": SaveManager.instance.Delete(SaveManager.instance.currentData); break;
                    default: log.LogWarning($"unknown command '{words[0]}'"); break;
                }
            }
            catch (Exception e)
            {
                log.LogWarning($"'{line}' failed: {e.GetType().Name}: {e.Message}");
            }
            return true;
        }

        /// <summary>The object at a scene path; "me" is this player, "player N" the player with net id N.</summary>
        private GameObject Need(string path) =>
            (path == "me" ? Player
             : path.StartsWith("player ") && Mirror.NetworkClient.spawned.TryGetValue(uint.Parse(path.Substring(7)), out var player) ? player.gameObject
             : World.Find(path)) ?? throw new ArgumentException($"nothing at '{path}'");

        /// <summary>The first active component of the type at the path or below it.</summary>
        private T At<T>(string path) where T : Component =>
            Need(path).GetComponentInChildren<T>() ?? throw new ArgumentException($"no {typeof(T).Name} at '{path}'");

        private GameObject Player => actingPlayer != null ? actingPlayer : Mirror.NetworkClient.localPlayer.gameObject;
        private PlayerDecisions Me => Player.GetComponent<PlayerDecisions>();

        /// <summary>A click on what is at the path: a button of the screen, or a target in the world.</summary>
        private void Press(string path)
        {
            UnityEngine.UI.Button button = Need(path).GetComponent<UnityEngine.UI.Button>();
            if (button != null && button.isActiveAndEnabled) button.onClick.Invoke();
            else Me.UseCastableTarget(At<CastableTarget>(path));
            Program.Step();
        }

        /// <summary>Types the password on the password screen, if its field can be typed into, and confirms it.</summary>
        private void Password(string text)
        {
            PasswordMenu menu = At<PasswordMenu>("Menus");
            if (menu.passwordField.interactable) menu.passwordField.text = text;
            else log.LogInfo("the password field can't be typed into");
            if (!menu.Confirm()) log.LogInfo("wrong password");
            Program.Step();
        }

        /// <summary>"path text": the player writes the text on the sign at the path.</summary>
        private void Write(string pathAndText)
        {
            string[] w = pathAndText.Split(' ', 2);
            PeckEffectTextInput sign = At<PeckEffectTextInput>(w[0]);
            sign.NetworknetworkedText = w.Length > 1 ? w[1] : "";
            sign.RefreshText();
            Program.Step();
        }

        /// <summary>"x y z": the local player walks there.</summary>
        private void Walk(string to)
        {
            string[] n = to.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Player.transform.position = new Vector3(float.Parse(n[0], CultureInfo.InvariantCulture),
                float.Parse(n[1], CultureInfo.InvariantCulture), float.Parse(n[2], CultureInfo.InvariantCulture));
            Program.Step();
        }

        /// <summary>The use button, down (it stays down) or up.</summary>
        private void Use(bool down)
        {
            Rewired.Player input = Player.GetComponent<PlayerCharacter>().inputPlayer;
            if (down)
            {
                input.down.Add(RewiredConsts.Action.use);
                Player.GetComponent<PlayerNetworking>().CmdDudUseHeld();
            }
            else input.down.Remove(RewiredConsts.Action.use);
            Program.Step();
        }

        /// <summary>"master 5" or "sfx 3": the player moves that slider of the game's sound settings (0 to 10).</summary>
        private void Volume(string slider)
        {
            string[] w = slider.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            SettingsWardrobe settings = Object.FindObjectOfType<SettingsWardrobe>();
            if (w[0] == "sfx") settings.ApplyVolumeSfx(int.Parse(w[1]));
            else settings.ApplyVolume(int.Parse(w[1]));
            Program.Step();
        }

        /// <summary>"ctrl+F2": the modifiers are held while the key goes down for a frame and up again.</summary>
        private void Key(string combo)
        {
            var held = new List<KeyCode>();
            KeyCode key = KeyCode.None;
            foreach (string part in combo.Split('+'))
            {
                KeyCode code = part.ToLowerInvariant() switch
                {
                    "ctrl" => KeyCode.LeftControl,
                    "shift" => KeyCode.LeftShift,
                    "alt" => KeyCode.LeftAlt,
                    _ => Enum.Parse<KeyCode>(part, true),
                };
                if (key != KeyCode.None) held.Add(key);
                key = code;
            }
            foreach (KeyCode k in held) StandIn.Engine.KeysHeld.Add(k);
            StandIn.Engine.KeysHeld.Add(key);
            StandIn.Engine.KeysDown.Add(key);
            Program.Step();
            StandIn.Engine.KeysHeld.Remove(key);
            Program.Step();
            foreach (KeyCode k in held) StandIn.Engine.KeysHeld.Remove(k);
        }

        /// <summary>An object and everything below it: active flags, position and what each component shows.</summary>
        private void Show(string path)
        {
            GameObject go = Need(path);
            var sb = new StringBuilder();
            Describe(go, 0, sb);
            log.LogMessage("show " + path + "\n" + sb.ToString().TrimEnd());
        }

        private static void Describe(GameObject go, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(go.name)
              .Append(go.activeSelf ? "" : " (inactive)")
              .Append(" at ").Append(go.transform.position.ToString("0.##"))
              .Append(go.layer != 0 ? " layer " + go.layer : "");
            var parts = new List<string>();
            foreach (Component c in go.GetComponents<Component>())
                if (!(c is Transform)) parts.Add(Component(c));
            if (parts.Count > 0) sb.Append(": ").Append(string.Join(", ", parts));
            sb.Append('\n');
            foreach (Transform child in go.transform) Describe(child.gameObject, depth + 1, sb);
        }

        private static string Component(Component c)
        {
            string name = c.GetType().Name;
            string state = c switch
            {
                TrackedPeckState s => $"state {s.currentPeckContext.state} ticket {s.ticket}",
                PeckSwitch s => $"ticket {s.ticket}" + (s.playerHoldingThis != null ? " held" : ""),
                PlayerPose p => $"ticket {p.ticket}" + (p.animatorPoseId != 0 ? $" pose {p.animatorPoseId} facing {p.transform.eulerAngles.y.ToString("0.##", CultureInfo.InvariantCulture)}" : "")
                    + (p.occupant != null ? " taken" : ""),
                Mirror.NetworkIdentity n => $"scene id {n.sceneId:X}, net id {n.netId}",
                Renderer r => (r.enabled ? "on" : "off") + Shaders(r) + Materials(r),
                Collider col => (col.enabled ? "on" : "off") + (col.sharedMaterial != null ? " " + col.sharedMaterial.name : "")
                    + (col is BoxCollider box && box.center != Vector3.zero ? $" centre {box.center.ToString("0.##")} size {box.size.ToString("0.##")}" : ""),
                Light l => (l.enabled ? "on" : "off") + $" {l.color} x{l.intensity.ToString("0.##", CultureInfo.InvariantCulture)} range {l.range.ToString("0.##", CultureInfo.InvariantCulture)}"
                    + (l.type == LightType.Spot ? $" angle {l.spotAngle.ToString("0.##", CultureInfo.InvariantCulture)}" : ""),
                AudioSource a => (a.isPlaying ? "playing " + (a.clip != null ? a.clip.name : "?") + (a.loop ? $" at {a.time.ToString("0.##", CultureInfo.InvariantCulture)}s" : "") : "silent")
                    + (a.mute ? " muted" : "") + (a.volume != 1f ? $" volume {a.volume.ToString("0.##", CultureInfo.InvariantCulture)}" : "") + (a.spatialBlend < 1f ? " 2D" : ""),
                ParticleSystem p => p.isPlaying ? "playing" : "stopped",
                TMPro.TMP_Text t => "\"" + t.text + "\"",
                ProgressDisplay d => $"{d.targetProgress.ToString("0.##", CultureInfo.InvariantCulture)} {d.state}",
                ValidatorDisplay v => v.shown.ToString(),
                CountingDisplay d => d.currentValue.ToString(CultureInfo.InvariantCulture),
                PegTileRenderer p => p.hidden ? "hidden" : p.propGroup + (p.shownTexture >= 0 ? " from " + p.pegTileDataSet.materialPerTextureIndex[p.shownTexture].name : ""),
                LobbyDoor d => d.isOpen ? "open" : "closed",
                AudioDynamicReverb v => v.currentZone == null ? "no zone" : $"in zone: room {v.currentZone._roomSize} outdoorness {v.currentZone._outdoorness} time {v.currentZone._reverbTime} diffusion {v.currentZone._diffusion}",
                RadioVoiceAssigner v => v.isInDeadZone ? "in a dead zone" : "on air",
                PropertyBlockHelper h => string.Join(" ", System.Linq.Enumerable.Select(h.colorSettings, c => c.propertyName + "=" + c.color)),
                Prop p => (string.Join(" ", System.Linq.Enumerable.Select(p.customHomes, h => "home " + h.propGroup))
                    + (p.propAudio != null ? " sound " + p.propAudio.name : "")).Trim(),
                Rigidbody r => r.mass != 1f ? "mass " + r.mass.ToString("0.##", CultureInfo.InvariantCulture) : "",
                Animator a => string.Join(" ", System.Linq.Enumerable.Concat(System.Linq.Enumerable.Select(a.integers, i => i.Key + "=" + i.Value), a.triggers)),
                Behaviour b => b.enabled ? "" : "disabled",
                _ => "",
            };
            return state.Length > 0 ? name + " (" + state + ")" : name;
        }

        /// <summary>The shaders of a renderer's materials; a bundle's own shader is marked, as it does not draw in the game.</summary>
        private static string Shaders(Renderer r)
        {
            var names = new List<string>();
            foreach (Material m in r.sharedMaterials)
                if (m != null && m.shader != null) names.Add(m.shader.name + (m.shader.inBundle ? " from the bundle" : ""));
            return names.Count > 0 ? ", shader " + string.Join(", ", names) : "";
        }

        /// <summary>The materials with no shader, as the stand-in world's own are, by name.</summary>
        private static string Materials(Renderer r)
        {
            var names = new List<string>();
            foreach (Material m in r.sharedMaterials)
                if (m != null && m.shader == null) names.Add(m.name);
            return names.Count > 0 ? ", material " + string.Join(", ", names) : "";
        }
    }
}
