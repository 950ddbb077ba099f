/*
 * Abstract base for gauges whose placement is stored in XML as anchor, pivot, offset and size
 * references, each written either in pixels or in UV. After loading, OnDataLoad resolves those
 * references and caches the debug title and the aspect ratio. GetPixelsMin turns the references
 * into a top-left pixel position for a given screen size. OnSizeLockAspectRatio can serve as an
 * ImGui size constraint that keeps that cached ratio while the window is resized.
 */
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN;

public abstract class GaugeBase : SerializedId, IKeyed, ILibraryData, IListable
{
    [XmlIgnore] public int LookupIndex { get; set; }
    public override bool IsReference() => _isReference;
    public bool PinToWindow => !Detached;

    [XmlIgnore] public string DebugTitle { get; private set; } = string.Empty;
    [XmlIgnore] private float _aspectRatio = 1;
    [XmlIgnore] public bool NeedsResize = false;
    [XmlIgnore] public bool Locked = false;
    [XmlIgnore] public bool AlwaysOnTop = true;
    [XmlIgnore] public bool Detached = false;

    /// <summary>
    /// The element name written for each reference follows its runtime type, so a file records
    /// whether the value is in pixels or in UV.
    /// </summary>
    [XmlElement("AnchorPixels", typeof(PixelReference))]
    [XmlElement("AnchorUv", typeof(UvReference))]
    public ScreenReference Anchor = new UvReference(0.5f, 0.5f);

    [XmlElement("PivotPixels", typeof(PixelReference))]
    [XmlElement("PivotUv", typeof(UvReference))]
    public PixelReference Pivot = new UvReference(0.5f, 0.5f);

    [XmlElement("OffsetPixels", typeof(PixelReference))]
    [XmlElement("OffsetUv", typeof(UvReference))]
    public ScreenReference Offset = new UvReference(0, 0);

    [XmlElement("SizePixels", typeof(PixelReference))]
    [XmlElement("SizeUv", typeof(UvReference))]
    public PixelReference Size = new UvReference(0.5f, 0.5f);

    protected bool _isReference;
    protected ImGuiSizeCallback _aspectRatioConstraint;
    public abstract string GetNextTitle();
    public abstract void Recalculate();
    public abstract void SnapAnchor(float2 newAnchorUv);
    public abstract void SnapPivot(float2 newPivotUv);
    public virtual float2 GetSizePixels(float2 screenSize) => screenSize;
    public virtual float2 GetOffsetPixels(float2 screenOffset) => screenOffset;
    public virtual void Update(float2 newScreenPos, float2 newScreenSize, bool resetWindow = false) {}
    public virtual void OnFrame() {}
    public virtual void OnDrawUi() {}
    public override void OnDataLoad(Mod mod)
    {
        // The references load before the title and ratio are derived, since the ratio reads Size.
        base.OnDataLoad(mod);
        Anchor.OnDataLoad(mod);
        Size.OnDataLoad(mod);
        Offset.OnDataLoad(mod);
        Pivot.OnDataLoad(mod);
        DebugTitle = GetNextTitle();
        // The aspect ratio is set only here, so later Size edits leave it unchanged until the next
        // load.
        _aspectRatio = (float)(Size.X / Size.Y);
    }

    public virtual float2 SizePixels => Size.ToPixels();
    [XmlIgnore] public float2 RenderResolution { get; set; }
    public float AspectRatio => _aspectRatio;
    
    protected unsafe void OnSizeLockAspectRatio(ImGuiSizeCallbackData* data)
    {
        // Resizing is free unless the size is locked or Shift is held.
        if(!Size.Locked && !Program.ShiftDown)
            return;
        
        var desired = new float2(data->DesiredSize.X, data->DesiredSize.Y);
        // For a ratio of 2, a desired 400x100 keeps the width and becomes 400x200.
        if (desired.X > desired.Y)
            desired.Y = (desired.X / _aspectRatio);
        else
            desired.X = (desired.Y * _aspectRatio);
        
        data->DesiredSize = desired;
    }
    protected void SetTitle() => DebugTitle = GetNextTitle();
    public virtual float2 GetPixelsMin()
    {
        var screenSize = Program.GetWindow().Size.Unpack();
        return GetPixelsMin(screenSize);
    }

    public virtual float2 GetPixelsMin(float2 screenSize)
    {
        // The pivot point lands on anchor plus offset. For a 1000 px width, anchor 0.5, offset 0,
        // pivot 0.5 and size 0.2, this gives 500 - 100 = 400.
        return (Anchor.ToUv(screenSize) * screenSize)
               + Offset.ToPixels(screenSize)
               - (Pivot.ToUv(screenSize) * Size.ToUv(screenSize) * screenSize);
    }

    public virtual float2 GetPixelsSize() => Size.ToPixels();
    public virtual float GetExtends() => Size.ToPixels().X / 2;
}
