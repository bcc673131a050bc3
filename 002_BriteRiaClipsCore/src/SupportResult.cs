/*
 * Seven results; Ok is zero, so it is also the default value.
 */
namespace BriteRia.Clips.Core;

public enum SupportResult { Ok, Offline, Invalid, RateLimited, NotFound, SignedOut, Failed }
