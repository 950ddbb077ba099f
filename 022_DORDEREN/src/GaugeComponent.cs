/*
 * A gauge component: a shader-backed area on a gauge canvas holding a list of typed rects
 * deserialized from XML element names. OnDataLoad loads the shaders and rects and decides whether
 * the component is a reference to a template (no shaders) or a template itself, registering
 * templates in ModLibrary and in a static list. Create resolves the template and binds the canvas,
 * which pointer input then uses to turn canvas UV into local UV and dispatch to the first
 * interactable rect under the pointer. The rest supports the editor: anchor and pivot snapping
 * that keep the on-screen position, bounds and debug drawing, a rect edit mode, and color
 * sanitizing before serialization.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;

namespace DORDEREN;

public class GaugeComponent : GaugeBase
{
    /// <summary>
    /// Not serialized and null until Create assigns it. GetExtends, GetPushConstant, snapping and
    /// the local-UV math all read it.
    /// </summary>
    [XmlIgnore]
    public GaugeCanvas Canvas = null!;

    [XmlAttribute("Name")]
    public string Name = "";

    [XmlAttribute("Standalone")]
    [DefaultValue(false)]
    public bool Standalone = false;

    [XmlElement("Fragment")]
    public GaugeShaderReference FragmentShader = null!;

    [XmlElement("Vertex")]
    public GaugeShaderReference VertexShader = null!;

    /// <summary>
    /// The element name selects the concrete rect type, e.g. a Button element deserializes as
    /// GaugeButtonReference.
    /// </summary>
    [XmlElement("Digit", typeof(GaugeDigitReference))]
    [XmlElement("Label", typeof(GaugeLabelReference))]
    [XmlElement("Button", typeof(GaugeButtonReference))]
    [XmlElement("Box", typeof(GaugeBoxReference))]
    [XmlElement("Rect", typeof(GaugeRectReference))]
    public List<GaugeRectReference> Rects = new();

    [XmlIgnore]
    public GaugeBundle Bundle = null!;

    [XmlElement("Tooltip")]
    public StringReference Tooltip = null!;

    private static GaugeComponent? _selectedComponent;

    /// <summary>
    /// Shared by every instance. OnDataLoad adds each non-reference component here at most once.
    /// </summary>
    private static List<GaugeComponent> _components = new();
    /// <summary>
    /// Static and only ever incremented, so the third call in the process yields GaugeComponent_3,
    /// whichever component makes it.
    /// </summary>
    private static uint _idCounter = 0;

    public virtual string ClassName => "Component";

    public virtual GaugePushConstant GetPushConstant(Viewport viewport)
        => new GaugePushConstant(float4x4.Identity, GetExtends(), Canvas.SizePixels);

    public override void Recalculate() { }

    public override float GetExtends() => Canvas.GetExtends();

    /// <summary>
    /// Moves the anchor without moving the component on screen by shifting the offset opposite to
    /// the anchor change. On a 1000x500 canvas, moving the anchor from 0,0 to 0.5,0.5 with offset
    /// 0.6,0.6 (600,300 px) gives 100,50 px, i.e. offset 0.1,0.1.
    /// </summary>
    public override void SnapAnchor(float2 newAnchorUv)
    {
        var pixelsSize = Canvas.GetPixelsSize();
        // A zero-sized canvas would divide by zero below, so the call leaves everything unchanged.
        if (pixelsSize.X <= 0 || pixelsSize.Y <= 0)
            return;

        var oldAnchorUv = Anchor.ToUv(pixelsSize);
        var deltaUv = newAnchorUv - oldAnchorUv;

        var oldPosPixels = Offset.ToPixels(pixelsSize);
        var newPosPixels = oldPosPixels - deltaUv * pixelsSize;
        var newPosUv = newPosPixels / pixelsSize;

        Anchor = new UvReference(newAnchorUv.X, newAnchorUv.Y);
        Offset = new UvReference(newPosUv.X, newPosUv.Y);
        Anchor.OnDataLoad(DORDEREN.Mod.Empty);
        Offset.OnDataLoad(DORDEREN.Mod.Empty);
        OnDataLoad(DORDEREN.Mod.Empty);
        Canvas.EditorRebuildTransform();
    }

    /// <summary>
    /// Moves the pivot while keeping the rect in place: the offset moves in the same direction as
    /// the pivot, by the pivot change times the component's pixel size. With size 0.2,0.4 on a
    /// 1000x500 canvas (200x200 px), moving the pivot from 0,0 to 0.5,0.5 adds 100,100 px.
    /// </summary>
    public override void SnapPivot(float2 newPivotUv)
    {
        var pixelsSize = Canvas.GetPixelsSize();
        if (pixelsSize.X <= 0 || pixelsSize.Y <= 0)
            return;

        var effSizePixels = pixelsSize * Size.ToUv(pixelsSize);
        // A zero-sized component gives nothing to move the pivot against.
        if (effSizePixels.X <= 0 || effSizePixels.Y <= 0)
            return;

        var oldPivotUv = Pivot.ToUv(pixelsSize);
        var deltaUv = newPivotUv - oldPivotUv;

        var oldPosPixels = Offset.ToPixels(pixelsSize);
        var newPosPixels = oldPosPixels + deltaUv * effSizePixels;
        var newPosUv = newPosPixels / pixelsSize;

        Pivot = new UvReference(newPivotUv.X, newPivotUv.Y);
        Offset = new UvReference(newPosUv.X, newPosUv.Y);
        Pivot.OnDataLoad(DORDEREN.Mod.Empty);
        Offset.OnDataLoad(DORDEREN.Mod.Empty);
        OnDataLoad(DORDEREN.Mod.Empty);
        Canvas.EditorRebuildTransform();
    }

    public override string GetNextTitle()
    {
        _idCounter++;
        return $"{nameof(GaugeComponent)}_{_idCounter}";
    }

    public virtual bool IsValid() => FragmentShader != null && VertexShader != null;

    public override bool IsReference() => _isReference;

    /// <summary>
    /// A reference resolves to the template registered under its Id, and a template returns itself.
    /// The cast throws if this isn't a T.
    /// </summary>
    public T Get<T>() where T : GaugeComponent, IKeyed
        => (IsReference() ? ModLibrary.Get<T>(Id) : (T)this);

    public virtual GaugeComponent Get() => Get<GaugeComponent>();

    public override TableString.Row ToRow()
    {
        return TableString.Row.Create("GaugeComponent", Id);
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        // A component with neither shader counts as a reference. One with only a single shader
        // counts as a template and then fails IsValid.
        _isReference = FragmentShader == null && VertexShader == null;

        VertexShader?.OnDataLoad(mod);
        FragmentShader?.OnDataLoad(mod);

        // Rects are loaded for references too, because this runs before the early return.
        foreach (var rect in Rects)
            rect.OnDataLoad(mod);

        if (_isReference)
            return;

        // A component without an Id is never registered here.
        if (string.IsNullOrEmpty(Id))
            IsReferenceable = false;

        // If registration fails, the component becomes a reference but is still added to the
        // static list below.
        if (IsReferenceable && !ModLibrary.Register(this))
            _isReference = true;

        if (!_components.Contains(this))
            _components.Add(this);
    }

    /// <summary>
    /// Checks the resolved template rather than this instance, so a reference passes when its
    /// registered template has both shaders. It then binds the canvas and sizes rendering from
    /// SizePixels.
    /// </summary>
    public unsafe void Create(GaugeCanvas canvas, RendererContext gaugeContext)
    {
        var template = Get();
        if (template is not { VertexShader: not null, FragmentShader: not null } || !template.IsValid())
            throw new NullReferenceException($"Gauge template '{Id}' is not valid");

        Canvas = canvas;

        _aspectRatioConstraint = OnSizeLockAspectRatio;

        RenderResolution = SizePixels;
    }

    /// <summary>
    /// Static, so only one component across all canvases can be hovered or selected at a time.
    /// </summary>
    public static GaugeComponent? Hovered { get; private set; } = null;
    public static GaugeComponent? Selected { get; private set; } = null;


    /// <summary>
    /// Returns true only when an interactable rect under the pointer takes the hover. The component
    /// still becomes Hovered and shows its tooltip when no rect matches.
    /// </summary>
    public bool OnHovered(float2 canvasUv)
    {
        var local = GetLocalUv(canvasUv);

        if (!Contains(canvasUv))
            return false;

        Hovered = this;

        if (Tooltip != null && !GaugeCanvas.ShowDebugging)
            ImGuiHelper.DrawTooltip(Tooltip, null);

        // Rects are checked in list order and only the first hit gets the event, so earlier
        // entries win where rects overlap. Release and click work the same way.
        foreach (GaugeRectReference rect in Rects)
        {
            if (rect is not IGaugeInteractable interactable)
                continue;

            if (!interactable.Contains(local))
                continue;

            interactable.OnHovered();
            return true;
        }
        return false;
    }

    public bool Contains(float2 canvasUv)
    {
        var local = GetLocalUv(canvasUv);

        // Edges count as inside, so a point on a shared edge lies in both touching components.
        if (local.X < 0 || local.X > 1 || local.Y < 0 || local.Y > 1)
            return false;

        return true;    
    }

    public bool OnReleased(float2 canvasUv)
    {
        var local = GetLocalUv(canvasUv);

        if (!Contains(canvasUv))
            return false;

        // Selected is set on any release inside the component, even when no rect handles it.
        Selected = this;

        foreach (GaugeRectReference rect in Rects)
        {
            if (rect is not IGaugeInteractable interactable)
                continue;

            if (!interactable.Contains(local))
                continue;

            interactable.OnReleased();
            return true;
        }
        return false;
    }

    // converts a uv on the canvas to 0-1 on the component
    public float2 GetLocalUv(float2 canvasUv)
    {
        // Uses RenderResolution rather than GetPixelsSize. On a 1000x500 canvas with the minimum
        // at 100,50 and a 200x200 px size, canvas UV 0.2,0.2 (200,100 px) maps to 0.5,0.25.
        var canvasPixels = Canvas.RenderResolution;
        var canvasPx = canvasUv * canvasPixels;
        float2 sizeUv = Size.ToUv(canvasPixels);
       
        var minPx = GetPixelsMin(canvasPixels);
        var maxPx = minPx + canvasPixels * sizeUv;

        return (canvasPx - minPx) / (maxPx - minPx);
    }

    /// <summary>
    /// Unlike release and hover, a click changes neither Selected nor Hovered.
    /// </summary>
    public bool OnClicked(float2 canvasUv)
    {
        var local = GetLocalUv(canvasUv);

        if (!Contains(canvasUv))
            return false;

        foreach (GaugeRectReference rect in Rects)
        {
            if (rect is not IGaugeInteractable interactable)
                continue;

            if (!interactable.Contains(local))
                continue;

            interactable.OnClicked();
            return true;
        }
        return false;
    }

    public override void OnDrawUi()
    {
        base.OnDrawUi();

        // Only buttons get this UI call, and they forward it to their binding.
        foreach (var rect in Rects)
        {
            if (rect is not GaugeButtonReference button)
                continue;

            button.OnDrawUi();
        }
    }

    /// <summary>
    /// Bundle starts null and must be assigned before this is called.
    /// </summary>
    public void UpdateRectInstance(GaugeRectReference rect, int rectIndex) => Bundle.Update(this, rect, rectIndex);

    public override void OnFrame()
    {
        base.OnFrame();

        if (NeedsResize)
        {
            NeedsResize = false;
        }
    }

    /// <summary>
    /// Component mode outlines this component with its pivot. Rect mode instead has each rect draw
    /// itself relative to the component's top-left and size.
    /// </summary>
    public void DrawBounds()
    {   
        var fg = ImGui.GetForegroundDrawList();
        var bounds = new CanvasRect(this);
        
        if (GaugeCanvas.EditorMode == CanvasEditorMode.Component)
            ImGuiHelper.DrawRect(fg, bounds.Rect, bounds.Pivot, Color.Green.AsByte4);
               
        if (GaugeCanvas.EditorMode == CanvasEditorMode.Rect)
        {
            foreach (var rect in Rects)
                rect.DrawBounds(bounds.TopLeft, bounds.Size);
        }
    }

    public void DrawDebug()
    {
        var canvasPixels = Canvas.GetPixelsSize();
        var sizeUv = Size.ToUv(canvasPixels);
        var offsetUv = Offset.ToUv(canvasPixels);

        ImGui.BeginTooltip();

        var title = string.IsNullOrEmpty(Name) ? DebugTitle : Name;
        ImGui.Text($"Component: {title}");
        ImGui.Text($"SizeUv:    {sizeUv.X:F3},{sizeUv.Y:F3}");
        ImGui.Text($"OffsetUv:  {offsetUv.X:F3},{offsetUv.Y:F3}");
        ImGui.EndTooltip();

        var bounds = new CanvasRect(this);
        var fg = ImGui.GetForegroundDrawList();
        var fill = Color.Green.AsByte4;
        // Halves green's alpha for a translucent fill.
        fill = new byte4(fill.X, fill.Y, fill.Z, (byte)(fill.W * 0.5f));
        ImGuiHelper.DrawRectFilled(fg, bounds.Rect, fill);
    }

    public static void ResetHovered()
    {
        Hovered = null;
    }

    public static void ResetSelected()
    {
        Selected = null;
    }

    enum RectEditMode
    {
        Absolute,
        Relative
    }

    /// <summary>
    /// Static, so every component's editor shares one edit mode.
    /// </summary>
    private static RectEditMode _rectEditMode = RectEditMode.Absolute;
    private static StringEnumCollection<RectEditMode> _rectEditModeStrings = new StringEnumCollection<RectEditMode>(true);

    /// <summary>
    /// In Absolute mode the vector holds two corners and width and height are their differences. In
    /// Relative mode Z and W already are width and height. For example, absolute 0.1,0.2,0.5,0.6
    /// copies Width 0.400 and Height 0.400.
    /// </summary>
    private static Action<float4> _clipboardFloat4 = (float4 value) =>
    {
        var width = _rectEditMode == RectEditMode.Absolute ? value.Z - value.X : value.Z;
        var height = _rectEditMode == RectEditMode.Absolute ? value.W - value.Y : value.W;
        var info = $"X=\"{value.X:F3}\" Y=\"{value.Y:F3}\" " +
            $"Width=\"{width:F3}\" Height=\"{height:F3}\"";
        ImGui.SetClipboardText(info);
        DefaultCategory.Log.Info($"copied '{info}' to clipboard");
    };


    /// <summary>
    /// Relative mode shows the second corner as a size and converts back on edit. Stored
    /// 0.1,0.2,0.5,0.6 shows as 0.1,0.2,0.4,0.4, and editing the width to 0.3 stores Z=0.4. Returns
    /// false with a zero vector when nothing changed.
    /// </summary>
    private bool DrawFloatEdit(string label, Vector4Reference input, out float4 output)
    {
        var v = input.ToFloat4();

        if (_rectEditMode == RectEditMode.Absolute)
        {
            if (ImGuiHelper.DrawFloat(label, ref v, false, _clipboardFloat4))
            {
                output = new float4(v.X, v.Y, v.Z, v.W);
                return true;
            }
        } else if (_rectEditMode == RectEditMode.Relative)
        {
            v = new float4(v.X, v.Y, v.Z - v.X, v.W - v.Y);
            if (ImGuiHelper.DrawFloat(label, ref v, false, _clipboardFloat4))
            {
                output = new float4(v.X, v.Y, v.Z + v.X, v.W + v.Y);
                return true;
            }
        }

        output = float4.Zero;
        return false;
    }

    /// <summary>
    /// Sanitizes the colors of this component and of every rect, setting each rect's width and
    /// height first.
    /// </summary>
    public void OnSerialized()
    {
        SanitizeColorFields(this);

        foreach (var rect in Rects)
        {
            rect.SetWidthHeight();
            SanitizeColorFields(rect);
        }
    }
    
    /// <summary>
    /// GetType gives the runtime type, so subclass fields are included. Only public instance fields
    /// are scanned, so colors in properties are skipped.
    /// </summary>
    private static void SanitizeColorFields(object owner)
    {
        foreach (var field in owner.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
        {
            // skip fields that aren't colors
            if (!typeof(ColorRgbReference).IsAssignableFrom(field.FieldType))
                continue;

            if (field.GetValue(owner) is ColorRgbReference color)
                color.SanitizeForSerialize();
        }
    }
}
