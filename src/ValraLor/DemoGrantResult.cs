/*
 * Immutable outcome of a demo grant request: granted results carry a room id and token, cooldown
 * and rate-limited results carry a wait in whole seconds, and unused strings stay empty.
 */
namespace ValraLor
{
    internal readonly record struct DemoGrantResult(DemoGrantState State, string RoomId, string Token, int RetryAfterSeconds)
    {
        public static DemoGrantResult Granted(string roomId, string token)
        {
            return new DemoGrantResult(DemoGrantState.Granted, roomId, token, 0);
        }

        public static DemoGrantResult Cooldown(TimeSpan remaining)
        {
            return new DemoGrantResult(DemoGrantState.Cooldown, string.Empty, string.Empty, ToRetrySeconds(remaining));
        }

        public static DemoGrantResult RateLimited(TimeSpan remaining)
        {
            return new DemoGrantResult(DemoGrantState.RateLimited, string.Empty, string.Empty, ToRetrySeconds(remaining));
        }

        public static DemoGrantResult Unavailable()
        {
            return new DemoGrantResult(DemoGrantState.Unavailable, string.Empty, string.Empty, 0);
        }

        /// <summary>
        /// Rounds up and clamps to at least one, so 2.1 s gives 3 and a zero or negative span still
        /// gives 1.
        /// </summary>
        private static int ToRetrySeconds(TimeSpan remaining)
        {
            return Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds));
        }
    }
}
