/*
 * Disposable model drawer with a settable visibility flag.
 */
namespace DORDEREN;

public interface IModelDrawer : IDisposable
{
    void Draw();
    bool Visible { get; set; }
}
