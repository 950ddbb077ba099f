/*
 * Places a vehicle under construction in ecliptic space as a followable object and draws its
 * staging column in the editor. Position and orientation come from the constructor arguments, or
 * from an existing vehicle whose center-of-mass offset is removed so the assembly origin sits at
 * PositionEcl. The space reports zero velocity and zero body rates, and its CCE frame is the
 * ecliptic frame shifted to PositionEcl with no rotation. DrawStageWindow stacks the refill
 * button, the auto-grouping toggle, an optional resources button and the sequence content in a
 * right-edge window. DrawResourceWindow hands the assembly-to-ego matrix to the part tree.
 */
using System;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.VulkanApi;
using BRUI = Ellatix.ImGuiApi.Extensions.ImGuiDorderenEx;
namespace DORDEREN;

public class VehicleEditingSpace(
	double3 positionEcl,
	doubleQuat asmb2Ecl,
	double initialRadius,
	PartTree? parts
	) : IFollowable
{
	/// <summary>
	/// The generated id avoids every astronomical id in the current system. Both constructors run
	/// this initializer, so a space built from an existing vehicle also gets a fresh id rather than
	/// that vehicle's id.
	/// </summary>
	public string Id = GenerateNewVehicleId();
	public double3 PositionEcl = positionEcl;
	public doubleQuat Asmb2Ecl = asmb2Ecl;
	public PartTree? Parts = parts;
	/// <summary>
	/// The camera starts at a distance power of three times the initial radius, at zero elevation.
	/// </summary>
	public OrbitView OrbitView = new(CameraReferenceFrame.Editor)
	{
		DistancePower = 3 * initialRadius,
		Azimuth = -2.09439510239319526,
		Elevation = 0,
	};

	/// <summary>
	/// The center-of-mass offset is rotated from assembly axes by Asmb2Cce and then subtracted from
	/// the vehicle position, which puts the assembly origin at PositionEcl. The same rotation
	/// becomes Asmb2Ecl, and the parts tree is passed on rather than rebuilt.
	/// </summary>
	public VehicleEditingSpace(Vehicle existingVehicle) : this(
		existingVehicle.GetPositionEcl() - Double3Ex.Transform(existingVehicle.CenterOfMassAsmb, existingVehicle.Asmb2Cce),
		existingVehicle.Asmb2Cce,
		existingVehicle.MeanRadius,
		existingVehicle.Parts)
	{
	}

	string IObjectId.Id => Id;
	public KeyHash Hash => KeyHash.Make(Id);
	public string Class => nameof(IFollowable);

	public bool IsMoon() => false;
	public bool IsStar() => false;
	public bool HasOrbit() => false;
	double3 IPosition.GetPositionEcl() => PositionEcl;

	/// <summary>
	/// Converting between CCE and ecliptic is a plain translation: with PositionEcl (10,0,0), CCE
	/// (1,2,3) maps to (11,2,3) and back.
	/// </summary>
	double3 IPosition.GetPositionEclFromCce(double3 positionCce) => PositionEcl + positionCce;
	double3 IPosition.GetPositionCceFromEcl(double3 positionEcl) => positionEcl - PositionEcl;
	double3 IVelocity.GetVelocityEcl() => double3.Zero;
	/// <summary>
	/// This is fixed at 1; initialRadius only seeds the camera distance.
	/// </summary>
	double IRadius.MeanRadius => 1;
	OrbitView IFollowable.OrbitView => OrbitView;

	doubleQuat IOrientation.GetBodyFixed2Ecl() => Asmb2Ecl;
	bool IOrientation.ShowAxes { get; set; } = false;
	double3 IOrientation.GetBodyRates() => double3.Zero;
	public void DrawAxes(Viewport viewport) { }


	/// <summary>
	/// Yields an empty span without a tree, so callers can loop without a null check.
	/// </summary>
	public ReadOnlySpan<Part> AllParts =>
		Parts is null ? ReadOnlySpan<Part>.Empty : Parts.Parts;

	public double4x4 GetMatrixAsmb2Ego(Camera camera)
	{
		// This is the space's position relative to the camera. The quaternion rotation is applied
		// first and this translation second.
		var originEcl = camera.GetPositionEgo(this);
		return double4x4.CreateFromQuaternion(Asmb2Ecl) * double4x4.CreateTranslation(originEcl);
	}

#region UI Functionality

	private const string REFILL_CONSUMABLES_LABEL = "REFILL CONSUMABLES";
	private const string RESOURCES_LABEL = "RESOURCES";
	private const float SEQUENCE_MIN_CONTENT_EMS = 10f;

	private static readonly string[] _autoResourceGroupsSegment = new[] { "AUTO GROUPS" };

	public void DrawStageWindow(Viewport inViewPort)
	{
		// The early return skips every Push, Begin and End call, so the style stacks stay
		// balanced.
		if (Program.Editor is null || Parts is null) return;

		ConsoleStyle.EnsureInitialized();
		var style = ImGui.GetStyle();
		// Match the resource window's pane height (FrameHeight + FramePadding.Y); the editor's
		// left edge padding is reused on every column and the camera toolbar stays below all
		// of those.
		var tabH = ImGui.GetFrameHeight() + style.FramePadding.Y;
		var edge = VehicleEditor.EditorEdgePaddingPx;
		var sequenceHeightMin = SEQUENCE_MIN_CONTENT_EMS * ImGuiHelper.InterfaceScale;
		var fontSizeWindowWidth = ImGui.GetFontSize() * SEQUENCE_MIN_CONTENT_EMS;
		var widestButtonWidth = ConsoleWidgets.ButtonWidth(REFILL_CONSUMABLES_LABEL);
		// Width is the larger of ten font sizes and the refill button; for example, a 16px font
		// gives 160, and a 180px button makes it 180 plus both paddings.
		var sequenceWindowWidth = MathF.Max(fontSizeWindowWidth, widestButtonWidth);
		var winWidth = sequenceWindowWidth + style.WindowPadding.X * 2f;
		var topOffset = tabH + edge + VehicleEditor.GetCameraToolbarHeight() + sequenceHeightMin;
		// A worked case: a 1000px viewport with a 100 top offset, 150 launch window, 10 edge and
		// 10 reserve gives 730. The result is clamped at zero for small viewports.
		var winHeight = MathF.Max(0f, inViewPort.Size.Y - topOffset - VehicleEditor.LaunchWindowHeightPx - edge - sequenceHeightMin);
		var winPos = inViewPort.Position + new float2(
			inViewPort.Size.X - winWidth - edge,
			topOffset);
		// ImGuiCond.Always reapplies position and size every frame, so the window follows viewport
		// resizes.
		ImGui.SetNextWindowPos(in winPos, ImGuiCond.Always);
		var winSize = new float2(winWidth, winHeight);
		ImGui.SetNextWindowSize(in winSize, ImGuiCond.Always);

		// Window flags used:
		// NoDecoration: Window does not have a title bar, resize grip, scrollbar or collapse button.
		// NoMove: Window position cannot be moved.
		// NoSavedSettings: Window position and size settings are not saved in ImGui config.
		// NoFocusOnAppearing: Window does not take focus when it appears.
        ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize, 0f);
        // One style var and two colors are pushed here and popped after End whether or not Begin
        // returned true.
        ImGui.PushStyleColor(ImGuiCol.WindowBg, ConsoleStyle.Transparent);
        ImGui.PushStyleColor(ImGuiCol.Border, ConsoleStyle.Transparent);
		if (ImGui.Begin("SequenceWindow", ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.NoMove |
		                                  ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoFocusOnAppearing))
		{
			VehicleEditor.DrawConsolePanelBezel(ImGui.GetWindowPos(), ImGui.GetWindowSize(), ImDrawFlags.RoundCornersAll);

			// Mode-selector frame height — matches the right-side Part Menu's segment row so
			// both bottom rows line up regardless of automatic/manual mode.
			var partMenuSegmentHeight = ConsoleStyle.FrameHeightPx;
			// Both bottom buttons (RESOURCES, REFILL CONSUMABLES) are the same DSEG-sized
			// height as the toolbar/menu buttons.
			var footerButtonHeight = ConsoleWidgets.ButtonHeight;
			// In manual grouping mode the stack also holds the RESOURCES button and one more
			// spacing.
			var stackHeight = footerButtonHeight + partMenuSegmentHeight + style.ItemSpacing.Y * 2f; // REFILL_CONSUMABLES_LABEL and mode
			if (!VehicleEditor.AutomaticResourceGroupMode) stackHeight += footerButtonHeight + style.ItemSpacing.Y;
			var windowMaxY = ImGui.GetWindowPos().Y + ImGui.GetWindowSize().Y - style.WindowPadding.Y;

			// LastDrawnStackHeight comes from the previous frame's sequence draw, so the bottom
			// anchoring trails content changes by one frame.
			var stageWindowTop = windowMaxY - partMenuSegmentHeight - Parts.SequenceList.LastDrawnStackHeight - stackHeight;

			var startPos = ImGui.GetCursorScreenPos();

			// The cursor only moves down. Content taller than the window keeps the normal top
			// start.
			if (stageWindowTop > startPos.Y)
			{
				var attachedStackStart = new float2(startPos.X, stageWindowTop);
				ImGui.SetCursorScreenPos(in attachedStackStart);
			}

			var buttonFitWidth = new float2(ConsoleStyle.ContentAvailWidth(), footerButtonHeight);
			// Refill is enabled only while the total fill fraction is below 1.
			var anyCanAccept = Parts.TotalFillFraction < 1f;

			ConsoleStyle.PushDisabled(!anyCanAccept);
			var refillClicked = ConsoleWidgets.Button(REFILL_CONSUMABLES_LABEL, buttonFitWidth);
			var refillHovered = BRUI.IsItemHovered();
			ConsoleStyle.PopDisabled();
			if (!anyCanAccept)
			{
				if (refillHovered) ConsoleWidgets.Tooltip("Every resource on this vehicle is already at max capacity.");
			}
			else
			{
				if (refillClicked) Parts.RefillConsumables();
				if (refillHovered) ConsoleWidgets.Tooltip("Fill every resource on this vehicle to max capacity.");
			}

			var segmentTop = ImGui.GetCursorScreenPos();
			var segmentBottom = segmentTop + new float2(ConsoleStyle.ContentAvailWidth(), partMenuSegmentHeight);
			// State 0 shows the single segment as selected and -1 shows none. A result of 0
			// toggles the mode.
			var autoState = VehicleEditor.AutomaticResourceGroupMode ? 0 : -1;
			if (ConsoleWidgets.Segmented("AutoResourceGroups", _autoResourceGroupsSegment, autoState) == 0)
			{
				VehicleEditor.AutomaticResourceGroupMode = !VehicleEditor.AutomaticResourceGroupMode;
				if (VehicleEditor.AutomaticResourceGroupMode)
				{
					ResourceGroupsPanel.SetOpen(false);
				}
				else
				{
					// Entering manual mode queues a regroup and opens the panel; entering
					// automatic mode closes it.
					Parts.ResourceGroupList.EnqueueRecalculate();
					ResourceGroupsPanel.SetOpen(true);
				}
			}
			// The hover rectangle was captured before the segment was drawn.
			if (ImGui.IsMouseHoveringRect(segmentTop, segmentBottom))
				ConsoleWidgets.Tooltip("Automatic resource grouping. Switch off to manage resource groups manually.");

			if (!VehicleEditor.AutomaticResourceGroupMode)
			{
				var resourceClicked = ConsoleWidgets.Button(RESOURCES_LABEL, buttonFitWidth);
				var resourceHovered = BRUI.IsItemHovered();
				if (resourceClicked)
				{
					ResourceGroupsPanel.SetOpen(true);
				}
				if (resourceHovered) ConsoleWidgets.Tooltip("Open the Resource Groups window");
			}

			var drawContext = new StagingDrawContext();
			Parts.SequenceList.DrawSequenceContent(drawContext);
		}
		ImGui.End();
        ImGui.PopStyleColor(2);
		ImGui.PopStyleVar();
	}

	/// <summary>
	/// Counts up from 1: if NewRocket_1 and NewRocket_2 exist, this returns NewRocket_3.
	/// </summary>
	public static string GenerateNewVehicleId()
	{
		var count = 0;
		string id;
		do
		{
			count++;
			id = $"NewRocket_{count}";
		} while (Universe.CurrentSystem.All.TryGet(id, out Astronomical _));
		return id;
	}

	public void DrawResourceWindow(Viewport inViewport)
	{
		// Draws nothing when there is no part tree.
		Parts?.DrawResourceWindow(inViewport, GetMatrixAsmb2Ego(inViewport.GetCamera()));
	}

#endregion
}
