/*
 * Turns incoming JSON gift frames into pending action labels, then later hands those labels one at
 * a time to a trigger callback. Receive filters by event type, configured gift name and streak
 * state, and Test bypasses those filters. Both feed Enqueue, which applies its checks in order
 * under one lock. A generation counter is raised by Clear and by changes of availability, so
 * frames that began before a clear are discarded instead of slipping in afterwards. Drain calls
 * the trigger outside the lock, and every outcome is reported through the audit callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValvoDex.Supermarket
{
    public sealed class GiftQueue
    {
        private const int Capacity = 256, RememberedIds = 512;
        private readonly Queue<string> pending = new Queue<string>();
        /// <summary>
        /// recentOrder keeps msgIds in arrival order so the oldest can be removed from recentIds.
        /// Together they form a window of the last 512 ids.
        /// </summary>
        private readonly Queue<string> recentOrder = new Queue<string>();
        private readonly HashSet<string> recentIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly Settings settings; private readonly Action<string> audit;
        private readonly object gate = new object();
        /// <summary>
        /// unavailable is null when actions may be queued. Otherwise it holds the reason shown in
        /// the audit text.
        /// </summary>
        private int generation; private string unavailable;

        public GiftQueue(Settings settings, Action<string> audit) { this.settings = settings; this.audit = audit; }

        public void Receive(string json)
        {
            int arrival;
            // The generation is read before parsing, so a Clear that happens during parsing makes
            // this frame stale in Enqueue.
            lock (gate) arrival = generation;
            JObject root;
            try { root = JObject.Parse(json); }
            catch (JsonException) { audit("Ignored malformed JSON frame."); return; }
            if (!string.Equals(Field(root, "event"), "gift", StringComparison.OrdinalIgnoreCase)) return;
            JObject data = root["data"] as JObject;
            string name = Field(data, "giftName") ?? Field(data?["giftDetails"] as JObject, "giftName");
            string sender = Field(data?["user"] as JObject, "nickname") ?? Field(data, "nickname") ?? Field(data, "uniqueId") ?? Field(data?["user"] as JObject, "uniqueId") ?? "unknown";
            // NumberStyles.None rejects signs and spaces, and a failed parse leaves count at 0.
            // For example, "-3" gives 0, and the label shows count=1. The count only appears in
            // the label; each accepted frame queues one action.
            long count; long.TryParse(Field(data, "repeatCount"), NumberStyles.None, CultureInfo.InvariantCulture, out count);
            string label = "gift=" + LogText(name ?? "(unnamed)") + " sender=" + LogText(sender) + " count=" + Math.Max(1, count).ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(name, settings.GiftName, StringComparison.OrdinalIgnoreCase)) { audit("Gift ignored (unmapped): " + label); return; }
            string giftType = Field(data, "giftType");
            // A missing giftType or giftType "1" is treated as a streak gift.
            bool repeatingGift = giftType == null || giftType == "1";
            JToken repeatEnd = data?["repeatEnd"];
            bool finalMessage = false;
            // For a streak gift with a non-null repeatEnd, only a frame whose flag parses as true
            // passes; "false" is ignored as a streak in progress. If repeatEnd is missing or null,
            // the frame is accepted with no id, so it is never deduplicated.
            if (repeatingGift && repeatEnd != null && repeatEnd.Type != JTokenType.Null)
            {
                bool parsed;
                finalMessage = bool.TryParse(Field(data, "repeatEnd"), out parsed) && parsed;
                if (!finalMessage) { audit("Gift ignored (streak in progress or invalid end flag): " + label); return; }
            }
            // Only a final streak frame supplies an id for duplicate checks. An id of "0" counts
            // as none.
            string id = finalMessage ? Field(data, "msgId") : null;
            if (id == "0") id = null;
            Enqueue(label, id, arrival);
        }
        public void Test() { int arrival; lock (gate) arrival = generation; Enqueue("test key", null, arrival); }
        private void Enqueue(string label, string id, int arrivalGeneration)
        {
            string result; lock (gate)
            {
                // The checks run in this order. An id is recorded only when the label is actually
                // queued, so a frame rejected as disabled, unavailable or full can still be
                // accepted if it arrives again later.
                if (!settings.Enabled) result = "Ignored (disabled): ";
                else if (unavailable != null) result = "Skipped (" + unavailable + "): ";
                else if (settings.Strength == 0) result = "Ignored (strength 0, event muted): ";
                else if (generation != arrivalGeneration) result = "Discarded after queue clear: ";
                else if (id != null && recentIds.Contains(id)) result = "Ignored (repeated final message): ";
                else if (pending.Count >= Capacity) result = "Discarded (queue full): ";
                else { if (id != null) { recentOrder.Enqueue(id); recentIds.Add(id); if (recentOrder.Count > RememberedIds) recentIds.Remove(recentOrder.Dequeue()); } pending.Enqueue(label); result = "Queued: "; }
            }
            // The audit runs outside the lock, so the callback never runs while the lock is held.
            audit(result + label);
        }
        public void Drain(Func<string> trigger)
        {
            // At most 16 actions run per call. Any remaining labels wait for the next call.
            for (int i = 0; i < 16; i++)
            {
                string label; lock (gate) { if (pending.Count == 0) return; label = pending.Dequeue(); }
                // A trigger exception is logged as a failed result, and the loop continues. The
                // dequeued label is consumed either way.
                string result; try { result = trigger(); } catch (Exception exception) { result = "failed: " + LogText(exception.GetBaseException().Message); }
                audit("Action " + label + ": " + result);
            }
        }
        public int Clear()
        {
            int count; lock (gate) { generation++; count = pending.Count; pending.Clear(); }
            audit("Cleared pending actions: " + count.ToString(CultureInfo.InvariantCulture)); return count;
        }
        internal void SetAvailability(string reason)
        {
            // Repeating the current reason does nothing, so calling this every frame does not
            // clear the queue. Any change, including becoming available with null, discards
            // pending actions and makes in-flight frames stale.
            int count; lock (gate) { if (unavailable == reason) return; unavailable = reason; generation++; count = pending.Count; pending.Clear(); }
            if (count > 0) audit("Store state changed. Discarded pending actions: " + count);
        }
        private static string Field(JObject obj, string key)
        {
            // Only scalar values are read. Objects, arrays, nulls and blank text all yield null.
            JValue value = obj?[key] as JValue;
            if (value == null || value.Value == null) return null;
            string text = Convert.ToString(value.Value, CultureInfo.InvariantCulture).Trim();
            return text.Length > 0 ? text : null;
        }
        private static string LogText(string value)
        {
            // Text is cut to 96 characters without a marker, and control characters become spaces.
            int length = Math.Min(96, value.Length); var text = new System.Text.StringBuilder(length);
            for (int i = 0; i < length; i++) text.Append(char.IsControl(value[i]) ? ' ' : value[i]);
            return text.ToString();
        }
    }
}
