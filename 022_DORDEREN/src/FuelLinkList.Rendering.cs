using Ellatix.Numerics;
using DORDEREN.Rendering;

namespace DORDEREN
{
    public partial class FuelLinkList
    {
        /// <summary>
        /// Queues every link's hose for this frame: its route samples moved into the camera's ego
        /// frame as one tube (dark when enabled, dark red when disabled, textured one tile per
        /// <see cref="TUBE_UV_METRES_PER_TILE"/>), and flow arrows along hoses long enough to carry
        /// them (one for a one-way link, one each way for a two-way link).
        /// </summary>
        public void UpdateRenderData(in double4x4 matrixAsmb2Ego, Viewport viewport, int frameIndex)
        {
            if (_links.Count == 0)
                return;

            EnsureRoutes();

            _arrowMesh ??= ModLibrary.Get<MeshReference>("ArrowMesh");
            _tubeAlbedo ??= ModLibrary.Get<TextureReference>("DefaultAlbedo");
            _tubeNormal ??= ModLibrary.Get<TextureReference>("DefaultNormalMap");
            _tubePbr ??= ModLibrary.Get<TextureReference>("DefaultPbrMap");

            var tubeDrawData = new SplineRenderer.PerDrawData
            {
                AlbedoTextureIndex = _tubeAlbedo.BindlessHandle,
                NormalTextureIndex = _tubeNormal.BindlessHandle,
                PbrTextureIndex = _tubePbr.BindlessHandle
            };
            var arrowDrawData = new GenericMeshRenderer.PerDrawData
            {
                AlbedoTextureIndex = _tubeAlbedo.BindlessHandle,
                NormalTextureIndex = _tubeNormal.BindlessHandle,
                PbrTextureIndex = _tubePbr.BindlessHandle
            };

            float4x4 asmb2Ego = matrixAsmb2Ego.Pack();
            float4x4 rotationOnly = asmb2Ego;
            rotationOnly.W = new float4(0f, 0f, 0f, 1f);
            floatQuat asmb2EgoRotation = floatQuat.CreateFromRotationMatrix(rotationOnly);
            ulong frameCount = Program.GetRenderer().FrameCount;

            foreach (FuelLink link in _links)
            {
                ReadOnlySpan<SplineRenderer.TRSComponents> samplesAsmb = link.Route.EnsureSamples(frameCount);
                if (samplesAsmb.Length < 2)
                    continue;

                Span<SplineRenderer.TRSComponents> samples = new SplineRenderer.TRSComponents[samplesAsmb.Length];
                double length = 0.0;
                for (int i = 0; i < samples.Length; i++)
                {
                    samples[i] = new SplineRenderer.TRSComponents
                    {
                        Position = Float3Ex.Transform(samplesAsmb[i].Position, asmb2Ego),
                        Rotation = QuaternionEx.Concatenate(samplesAsmb[i].Rotation, asmb2EgoRotation)
                    };
                    if (i > 0)
                        length += (samplesAsmb[i].Position - samplesAsmb[i - 1].Position).Length();
                }

                float4 tubeColor = link.Enabled ? TubeColorEnabled : TubeColorDisabled;
                // The shader's u runs one unit per sample step, so a tile of the texture spans
                // TUBE_UV_METRES_PER_TILE metres of hose.
                float2 uvScale = new((float)(length / TUBE_UV_METRES_PER_TILE / (samples.Length - 1)), 1f);
                SplineRenderer.AddTube(samples, in tubeColor, in uvScale, TUBE_RADIUS, TUBE_RADIAL_SEGMENTS,
                    in tubeDrawData, viewport, frameIndex);

                if (length < ARROW_MIN_TUBE_LENGTH)
                    continue;

                // The arrow takes at most a quarter of the hose, and never more than its largest
                // scale.
                double scale = Math.Min(ARROW_MAX_SCALE, 0.25 * length / ARROW_MESH_LENGTH);
                float4 arrowColor = link.Enabled ? ArrowColorEnabled : ArrowColorDisabled;
                switch (link.Flow)
                {
                    case FuelLinkFlow.AToB:
                        AddArrowAlongSpline(samples, 0.5f, true, scale, arrowColor, in arrowDrawData, viewport, frameIndex);
                        break;
                    case FuelLinkFlow.BToA:
                        AddArrowAlongSpline(samples, 0.5f, false, scale, arrowColor, in arrowDrawData, viewport, frameIndex);
                        break;
                    default:
                        AddArrowAlongSpline(samples, 0.35f, true, scale, arrowColor, in arrowDrawData, viewport, frameIndex);
                        AddArrowAlongSpline(samples, 0.65f, false, scale, arrowColor, in arrowDrawData, viewport, frameIndex);
                        break;
                }
            }
        }
    }
}
