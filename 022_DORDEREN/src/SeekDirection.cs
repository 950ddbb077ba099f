/*
 * Seek direction: forward or backward.
 */
namespace DORDEREN;

public enum SeekDirection
{
    Forward,
    Backward
}
