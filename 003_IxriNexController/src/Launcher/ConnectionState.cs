/*
 * Lists three connection states; Idle is zero, so a default value reads as Idle.
 */
namespace Launcher;

internal enum ConnectionState { Idle, Busy, Failed }
