/*
 * A rect that holds a settable gauge binding of type T.
 */
namespace DORDEREN;

public interface IBoundRect<T> where T : GaugeBinding
{
    T Binding { get; set; }
}
