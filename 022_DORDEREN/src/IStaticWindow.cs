/*
 * Disposable window drawn with a viewport, reporting whether it is shown.
 */
namespace DORDEREN;

public interface IStaticWindow : IDisposable
{
    void OnDrawUi(Viewport viewport);
    bool IsShown { get; }
}
