namespace DORDEREN;

// Derived topology of a solid motor's grains.
public sealed class SolidMotorStack
{
    public static readonly SolidMotorStack Unresolved = new()
        { Segments = [], ErrorMessage = "Stack not resolved" };

    public required SolidGrainSegment[] Segments;
    public required string ErrorMessage;
    /// <summary>
    /// Valid only when no error message is set; Unresolved carries one.
    /// </summary>
    public bool IsValid => ErrorMessage == null;
}
