/*
 * Finds one visible "HH:MM" HUD text in the top-left of the screen, using Unity UI Text or
 * TextMeshPro through reflection, and decides from it whether the shop is trading. Tick polls
 * every half second of real time: it re-reads the bound label, or searches again at most every two
 * seconds when none is bound. IsTrading searches once per frame and re-reads the label on later
 * calls in that frame. Observe keeps the last minute and when it last advanced, and a null status
 * means trading.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ValvoDex.Supermarket {
    internal sealed class ShopClock {
        /// <summary>
        /// Minute-of-day bounds: 480 (08:00) and 1350 (22:30), both exclusive in Observe.
        /// </summary>
        private const int Opening = 8 * 60;
        private const int Closing = 22 * 60 + 30;
        /// <summary>
        /// Longest gap allowed between samples, and since the last advance, before continuity is
        /// lost.
        /// </summary>
        private const double FreshSeconds = 12d;

        /// <summary>
        /// Types are resolved by assembly-qualified name, so a kind whose assembly is absent gets
        /// null types and is skipped.
        /// </summary>
        private readonly TextKind[] kinds = new[] {
            new TextKind("UnityEngine.UI.Text, UnityEngine.UI", "UnityEngine.UI.InputField, UnityEngine.UI"),
            new TextKind("TMPro.TextMeshProUGUI, Unity.TextMeshPro", "TMPro.TMP_InputField, Unity.TextMeshPro")
        };

        /// <summary>
        /// Reused buffer for GetWorldCorners, avoiding an allocation per read.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private Behaviour label;
        private TextKind kind;
        private int lastMinute = -1;
        private double lastAdvance = double.NegativeInfinity;
        private double lastSample = double.NegativeInfinity;
        private double nextSample;
        private double nextSearch;
        private int searchFrame = -1;
        private string status = "Waiting for the shop clock.";

        internal string Status => status;

        public void Reset() {
            Forget("Waiting for the shop clock.");
            nextSample = nextSearch = 0d;
            searchFrame = -1;
        }

        public void Tick() {
            var now = Time.realtimeSinceStartupAsDouble;
            if (now < nextSample) return;
            nextSample = now + 0.5d;
            if (label) ReadBoundClock(now);
            else if (now >= nextSearch) FindClock(now);
        }

        /// <summary>
        /// Returns true only when status is null, and reason then carries that null.
        /// </summary>
        public bool IsTrading(out string reason) {
            var now = Time.realtimeSinceStartupAsDouble;
            if (searchFrame != Time.frameCount) FindClock(now);
            else if (label) ReadBoundClock(now);
            reason = status;
            return status == null;
        }

        /// <summary>
        /// The search is recorded against the current frame, so IsTrading runs at most one search
        /// per frame.
        /// </summary>
        private void FindClock(double now) {
            searchFrame = Time.frameCount;
            nextSearch = now + 2d;

            Behaviour candidate = null;
            TextKind candidateKind = null;
            int minute = -1;

            foreach (var textKind in kinds) {
                if (textKind.Text == null) continue;

                var objects = UnityEngine.Object.FindObjectsByType(textKind.Label, FindObjectsSortMode.None);

                foreach (var found in objects) {
                    var behaviour = found as Behaviour;
                    int value;
                    if (!ReadMinute(behaviour, textKind, out value)) continue;

                    // A second match drops any binding rather than picking one of them.
                    if (candidate) {
                        Forget("More than one visible HUD clock matched.");
                        return;
                    }

                    candidate = behaviour;
                    candidateKind = textKind;
                    minute = value;
                }
            }

            if (!candidate) {
                Forget("The shop clock is missing or hidden.");
                return;
            }

            // A different label starts with no history, so its first sample cannot count as an
            // advance.
            if (!ReferenceEquals(label, candidate)) Forget("Waiting for the shop clock to advance.");
            label = candidate;
            kind = candidateKind;
            Observe(minute, now);
        }

        private void ReadBoundClock(double now) {
            int minute;
            if (ReadMinute(label, kind, out minute)) Observe(minute, now);
            else Forget("The shop clock is missing or hidden.");
        }

        /// <summary>
        /// Accepts only an active, rendered, unculled, visibly opaque text on a screen-space canvas
        /// on display 0 that sits in the clock area and is not part of chat or input UI.
        /// </summary>
        private bool ReadMinute(Behaviour candidate, TextKind candidateKind, out int minute) {
            minute = -1;
            if (!candidate || !candidate.isActiveAndEnabled) return false;

            var value = candidateKind.Text.GetValue(candidate, null) as string;
            if (value == null) return false;

            value = value.Trim();
            // For example " 09:05 " trims to "09:05", which gives minute 545.
            if (value.Length != 5 || value[2] != ':') return false;

            int hour = TwoDigits(value[0], value[1]);
            int mins = TwoDigits(value[3], value[4]);
            if (hour < 0 || hour > 23 || mins < 0 || mins > 59) return false;

            var transform = candidate.transform as RectTransform;
            if (transform == null) return false;

            var parentCanvas = candidate.GetComponentInParent<Canvas>();
            if (!parentCanvas || !parentCanvas.isActiveAndEnabled) return false;

            var canvas = parentCanvas.rootCanvas;
            if (!canvas || !canvas.isActiveAndEnabled || canvas.targetDisplay != 0 ||
                canvas.renderMode == RenderMode.WorldSpace) return false;

            var camera = canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;
            if (canvas.renderMode == RenderMode.ScreenSpaceCamera && (!camera || !camera.isActiveAndEnabled))
                return false;

            var renderer = candidate.GetComponent<CanvasRenderer>();
            if (!renderer || renderer.cull || renderer.GetInheritedAlpha() <= 0.01f) return false;

            transform.GetWorldCorners(corners);
            int width = Screen.width, height = Screen.height;
            if (width <= 0 || height <= 0 || transform.rect.width <= 0f || transform.rect.height <= 0f) return false;

            foreach (var corner in corners) {
                var screen = RectTransformUtility.WorldToScreenPoint(camera, corner);
                // Every corner must fall in the left quarter and the top fifth of the screen, with
                // one pixel of slack. Screen y grows upward here.
                if (screen.x < -1f || screen.x > width * 0.25f || screen.y < height * 0.80f || screen.y > height + 1)
                    return false;
            }

            foreach (var textKind in kinds) {
                // Text inside any input field, such as typed chat, is rejected.
                if (textKind.Input != null && candidate.GetComponentInParent(textKind.Input)) return false;
            }

            for (var current = candidate.transform; current; current = current.parent) {
                var name = current.name;
                if (name.IndexOf("chat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("inputfield", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }

            minute = hour * 60 + mins;
            return true;
        }

        /// <summary>
        /// Returns -1 for a non-digit, which the range check in ReadMinute then rejects.
        /// </summary>
        private static int TwoDigits(char high, char low) {
            if (high < '0' || high > '9' || low < '0' || low > '9') return -1;
            return (high - '0') * 10 + (low - '0');
        }

        private void Observe(int minute, double now) {
            // A sample is fresh when it comes within 12 s of the last one and the minute has not
            // gone back. Example: 600 read at t=100, then 601 at t=105 gives an advance at 105 and
            // a null status.
            bool fresh = now - lastSample <= FreshSeconds && minute >= lastMinute;
            // A stale or backward sample, closed hours or a paused timescale clears the advance.
            // After Forget, lastMinute is -1, so the first reading cannot count as an advance.
            if (!fresh || minute <= Opening || minute >= Closing || Time.timeScale <= 0f) lastAdvance = double.NegativeInfinity;
            else if (lastMinute >= Opening && minute > lastMinute) lastAdvance = now;

            lastMinute = minute;
            lastSample = now;

            // Status becomes null only if an advance came within the last 12 s.
            if (minute <= Opening || minute >= Closing) status = "Shop clock is outside trading hours.";
            else if (now - lastAdvance > FreshSeconds) status = "Waiting for the shop clock to advance.";
            else status = null;
        }

        /// <summary>
        /// Clears the binding and history. Observe later replaces the reason if a clock is found in
        /// the same search.
        /// </summary>
        private void Forget(string reason) {
            label = null;
            kind = null;
            lastMinute = -1;
            lastAdvance = lastSample = double.NegativeInfinity;
            status = reason;
        }

        /// <summary>
        /// Pairs a label type and its input-field type with the label's reflected "text" property.
        /// </summary>
        private sealed class TextKind {
            internal readonly Type Label;
            internal readonly Type Input;
            internal readonly PropertyInfo Text;

            internal TextKind(string label, string input) {
                Label = Type.GetType(label, false);
                Input = Type.GetType(input, false);
                Text = Label == null ? null : Label.GetProperty("text");
            }
        }
    }
}
