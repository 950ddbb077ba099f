namespace DORDEREN;

/// <summary>Something the mouse cursor can be on: a burn gizmo, a body or an orbit point.</summary>
public interface ICursorTarget;
