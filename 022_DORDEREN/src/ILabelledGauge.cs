/*
 * Gauge with a settable text label.
 */
namespace DORDEREN;

public interface ILabelledGauge
{
    string Label { get; set; }
}
