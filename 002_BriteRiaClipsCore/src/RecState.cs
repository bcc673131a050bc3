/*
 * Four recording states; Idle is zero, so it is the default value.
 */
namespace BriteRia.Clips.Core;

public enum RecState { Idle, Waiting, Recording, Stopping }
