/*
 * Applies scale factors passed by readonly reference.
 */
namespace DORDEREN;

public interface IRescale
{
    void SetScale(in ScaleFactors scale);
}
