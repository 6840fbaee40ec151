/*
 * Tracks per-room microphone and speaker mutes for client ids behind one lock. Every mute and
 * clear call goes through Apply, which creates a room's state on demand and drops it again once
 * both sets are empty, so only rooms with at least one mute stay in the map. Queries and snapshots
 * read under the same lock and treat a missing room or Guid.Empty as not muted.
 */
namespace ValraLor
{
    internal sealed class RoomAudioModerationStore
    {
        /// <summary>
        /// The two sets are independent: a client may be in either, both or neither.
        /// </summary>
        private sealed class RoomState
        {
            internal readonly HashSet<Guid> MicrophoneMuted = new();
            internal readonly HashSet<Guid> SpeakerMuted = new();
        }

        private readonly object sync = new();
        /// <summary>
        /// Room ids match ignoring case.
        /// </summary>
        private readonly Dictionary<string, RoomState> byRoom = new(StringComparer.OrdinalIgnoreCase);

        internal bool IsMicrophoneMuted(string roomId, Guid clientId)
        {
            if (clientId == Guid.Empty)
                return false;

            lock (sync)
            {
                return byRoom.TryGetValue(roomId, out RoomState state) &&
                    state.MicrophoneMuted.Contains(clientId);
            }
        }

        internal bool IsSpeakerMuted(string roomId, Guid clientId)
        {
            if (clientId == Guid.Empty)
                return false;

            lock (sync)
            {
                return byRoom.TryGetValue(roomId, out RoomState state) &&
                    state.SpeakerMuted.Contains(clientId);
            }
        }

        /// <summary>
        /// Like the other three changers, this returns true only when the set changed: Add gives
        /// false for a duplicate, and Remove gives false for an absent id.
        /// </summary>
        internal bool MuteMicrophone(string roomId, Guid clientId)
        {
            return Apply(roomId, clientId, (RoomState state) => state.MicrophoneMuted.Add(clientId));
        }

        internal bool MuteSpeaker(string roomId, Guid clientId)
        {
            return Apply(roomId, clientId, (RoomState state) => state.SpeakerMuted.Add(clientId));
        }

        internal bool ClearMicrophoneMute(string roomId, Guid clientId)
        {
            return Apply(roomId, clientId, (RoomState state) => state.MicrophoneMuted.Remove(clientId));
        }

        internal bool ClearSpeakerMute(string roomId, Guid clientId)
        {
            return Apply(roomId, clientId, (RoomState state) => state.SpeakerMuted.Remove(clientId));
        }

        internal (bool MicrophoneMuted, bool SpeakerMuted) GetState(string roomId, Guid clientId)
        {
            if (clientId == Guid.Empty)
                return (false, false);

            lock (sync)
            {
                return byRoom.TryGetValue(roomId, out RoomState state)
                    ? (state.MicrophoneMuted.Contains(clientId), state.SpeakerMuted.Contains(clientId))
                    : (false, false);
            }
        }

        internal List<(Guid ClientId, bool MicrophoneMuted, bool SpeakerMuted)> SnapshotRoom(string roomId)
        {
            var snapshot = new List<(Guid, bool, bool)>();
            lock (sync)
            {
                if (!byRoom.TryGetValue(roomId, out RoomState state))
                    return snapshot;

                // The union lists each client once even when muted both ways. The list is filled
                // under the lock, so callers get a copy that later changes do not touch.
                foreach (Guid clientId in state.MicrophoneMuted.Union(state.SpeakerMuted))
                    snapshot.Add((clientId, state.MicrophoneMuted.Contains(clientId), state.SpeakerMuted.Contains(clientId)));
            }

            return snapshot;
        }

        /// <summary>
        /// Lifts both kinds of mute at once; a missing room or Guid.Empty is a no-op.
        /// </summary>
        internal void ClearClient(string roomId, Guid clientId)
        {
            if (clientId == Guid.Empty)
                return;

            lock (sync)
            {
                if (!byRoom.TryGetValue(roomId, out RoomState state))
                    return;

                state.MicrophoneMuted.Remove(clientId);
                state.SpeakerMuted.Remove(clientId);
                if (state.MicrophoneMuted.Count == 0 && state.SpeakerMuted.Count == 0)
                    byRoom.Remove(roomId);
            }
        }

        internal void ClearRoom(string roomId)
        {
            lock (sync)
                byRoom.Remove(roomId);
        }

        private bool Apply(string roomId, Guid clientId, Func<RoomState, bool> change)
        {
            // Unlike the readers, this also rejects a null or empty room id, returning false
            // without touching state.
            if (clientId == Guid.Empty || string.IsNullOrEmpty(roomId))
                return false;

            lock (sync)
            {
                if (!byRoom.TryGetValue(roomId, out RoomState state))
                {
                    state = new RoomState();
                    byRoom.Add(roomId, state);
                }

                // Example: clearing a mute in a room with no state adds an empty RoomState, Remove
                // returns false, and the empty check below drops it again, leaving the map
                // unchanged.
                bool memberChanged = change(state);
                if (state.MicrophoneMuted.Count == 0 && state.SpeakerMuted.Count == 0)
                    byRoom.Remove(roomId);

                return memberChanged;
            }
        }
    }
}
