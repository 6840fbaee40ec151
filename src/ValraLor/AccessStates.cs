/*
 * Two enums of access outcomes; the supporter value Active is an alias of None (0).
 */
namespace ValraLor;

internal enum DemoGrantState {
  Granted = 0,
  Cooldown = 1,
  RateLimited = 2,
  Unavailable = 3,
}

internal enum SupporterRestriction {
  None = 0,
  Blocked = 1,
  Expired = 2,
  NotYetValid = 3,
  NoKeyconfigured = 4,
  Active = None,
}
