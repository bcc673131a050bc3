/*
 * Six poll states; Pending is zero, so it is the default value.
 */
namespace BriteRia.Clips.Core;

public enum PollState { Pending, SlowDown, Denied, Expired, Approved, Failed }
