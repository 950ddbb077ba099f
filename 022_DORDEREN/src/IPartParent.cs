/*
 * Exposes the Part that is its parent.
 */
namespace DORDEREN;

public interface IPartParent
{
    Part Parent { get; }
}
